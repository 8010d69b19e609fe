/*
 * Renders the admin page that lists a template level's side structures and lets a designer add,
 * edit or delete them through two modal dialogs. OnInitializedAsync loads the template's data
 * source, the home dataset code, the dataset name lookup, the level's name and table, and the
 * level's side-structure tree, which it flattens into `structures`. The render methods only read
 * private fields. The event handlers change those fields, and Blazor re-renders after each
 * handler. AddNew and EditStructure put a detached copy in `editingStructure` and call LoadTables
 * to fill the pickers. SaveStructure and ConfirmDelete write through ConfigService and then reload
 * the whole tree.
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
/// The route only matches integer segments, so a non-numeric key gives no match rather than a zero.
/// The page also checks login and designer access again inside the render.
/// </summary>
[Authorize(Policy = "DesignerAccess")]
[Route("/admin/templates/{TemplateKey:int}/levels/{LevelKey:int}/sidestructures")]
public class TemplateLevelSideStructures : ComponentBase
{
    /// <summary>
    /// Read only in OnInitializedAsync and in the navigation URLs. OnInitializedAsync runs once per
    /// component instance, so a route change that reuses this instance does not reload the data.
    /// </summary>
    [Parameter] public int TemplateKey { get; set; }
    [Parameter] public int LevelKey { get; set; }

    /// <summary>
    /// Consulted on every render for access and read-only state, and again in SaveStructure and
    /// ConfirmDelete, which block writes themselves instead of relying on the banner.
    /// </summary>
    [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ConfigService ConfigService { get; set; } = default!;
    [Inject] private SchemaService SchemaService { get; set; } = default!;
    [Inject] private TooltipTextService TooltipTextSvc { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are hard-coded literals that increase through the source, including across
    /// RenderStructureTable, RenderForm and RenderDeleteConfirm. Blazor diffs by these numbers, so
    /// new frames need fresh literals and must not use computed or reused values.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Side Structures")));
        builder.CloseComponent();

        // Without login or designer access, the early return leaves only the page title and the
        // denial box. No data-driven markup is emitted.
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

        // The read-only banner is informational only. Writes are refused in SaveStructure and
        // ConfirmDelete.
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "admin-container");
        if (AuthState.IsDesignerReadOnly)
        {
            builder.AddMarkupContent(14, "<div class=\"admin-readonly-banner\">View only — read-only Designer mode is enabled. Changes cannot be saved.</div>");
        }

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "admin-page-header");
        builder.OpenElement(17, "div");
        builder.OpenElement(18, "h2");
        // `levelName` stays empty until OnInitializedAsync sets it, so the heading shows only the
        // suffix while loading.
        builder.AddContent(19, levelName);
        builder.AddMarkupContent(20, " — Side Structures");
        builder.CloseElement();
        builder.AddMarkupContent(22, "<p class=\"admin-welcome\">Define additional related data structures shown on the detail page</p>");
        builder.CloseElement();
        builder.OpenElement(24, "div");
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "class", "admin-btn");
        builder.AddAttribute(27, "data-tooltip", TooltipTextSvc.Get("TSS_AddSideStructure"));
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNew));
        builder.AddContent(29, "+ Add Side Structure");
        builder.CloseElement();
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "class", "admin-btn-secondary");
        builder.AddAttribute(33, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddMarkupContent(35, "← Back");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The list area has three states: loading, empty, or the table. The form and delete
        // dialogs are rendered after it inside the same container and are toggled independently.
        if (isLoading)
        {
            builder.AddMarkupContent(36, "<p>Loading...</p>");
        }
        else if (structures.Count == 0)
        {
            builder.AddMarkupContent(37, "<div class=\"admin-empty\"><p>No side structures configured yet. Click Add Side Structure to get started.</p>\n                <p style=\"font-size:0.85rem; color:#888;\">Side structures appear as additional data sections on the detail page, linked to the current record.</p></div>");
        }
        else
        {
            RenderStructureTable(builder);
        }

        if (showForm)
            RenderForm(builder);

        if (showDeleteConfirm)
            RenderDeleteConfirm(builder);

        builder.CloseElement();
    }

    /// <summary>
    /// Builds one row per entry in the flattened list. Because `structures` holds nested structures
    /// too, children appear as ordinary rows, and the Parent column names their parent.
    /// </summary>
    private void RenderStructureTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "admin-table");
        builder.OpenElement(40, "table");
        builder.OpenElement(41, "thead");
        builder.OpenElement(42, "tr");
        builder.AddMarkupContent(43, "<th>Order</th>");
        builder.AddMarkupContent(44, "<th>Display Name</th>");
        builder.AddMarkupContent(45, "<th>Schema</th>");
        builder.AddMarkupContent(46, "<th>Table</th>");
        builder.OpenElement(47, "th");
        builder.AddContent(48, "Parent Link ");
        builder.AddContent(49, InfoIcon("TSS_InfoParentLink"));
        builder.CloseElement();
        builder.OpenElement(51, "th");
        builder.AddAttribute(52, "style", "text-align:center;");
        builder.AddContent(53, "Collapsible ");
        builder.AddContent(54, InfoIcon("TSS_InfoCollapsible"));
        builder.CloseElement();
        builder.OpenElement(56, "th");
        builder.AddAttribute(57, "style", "text-align:center;");
        builder.AddContent(58, "Parent ");
        builder.AddContent(59, InfoIcon("TSS_InfoParent"));
        builder.CloseElement();
        builder.AddMarkupContent(61, "<th>Actions</th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(63, "tbody");
        // OrderBy is stable, so rows with equal DisplayOrder keep the pre-order tree sequence from
        // FlattenTree, with parents before their children.
        foreach (var s in structures.OrderBy(s => s.DisplayOrder))
        {
            // Looked up in the flat list. With no parent key the cell shows "—". With key 7 and a
            // structure 7 named "Materials" it shows "Materials". With key 7 and no structure 7
            // present it shows "Unknown".
            var parentName = s.ParentSideStructureKey.HasValue
                ? structures.FirstOrDefault(p => p.SideStructureKey == s.ParentSideStructureKey.Value)?.DisplayName ?? "Unknown"
                : "—";

            // No @key is set, so rows are matched to the previous render by position within the
            // loop.
            builder.OpenElement(64, "tr");
            builder.OpenElement(65, "td");
            builder.AddContent(66, s.DisplayOrder);
            builder.CloseElement();
            builder.OpenElement(68, "td");
            builder.AddContent(69, s.DisplayName);
            builder.CloseElement();
            builder.OpenElement(71, "td");
            builder.AddContent(72, s.SchemaName);
            builder.CloseElement();
            builder.OpenElement(74, "td");
            builder.AddContent(75, s.TableName);
            builder.CloseElement();
            builder.OpenElement(77, "td");
            // Shows the child's link field, then the matched field on the parent, for example
            // "WorkOrderID → WorkOrderID".
            builder.AddAttribute(78, "style", "font-size:0.8rem; color:#555;");
            builder.AddContent(79, s.ParentLinkField);
            builder.AddMarkupContent(80, " → ");
            builder.AddContent(81, s.ParentKeyField);
            builder.CloseElement();
            builder.OpenElement(83, "td");
            builder.AddAttribute(84, "style", "text-align:center;");
            if (s.IsCollapsible)
                builder.AddMarkupContent(85, "<span style=\"color:#26b050;\">✓</span>");
            else
                builder.AddMarkupContent(86, "<span style=\"color:#aaa;\">—</span>");
            builder.CloseElement();
            builder.OpenElement(88, "td");
            builder.AddAttribute(89, "style", "text-align:center; font-size:0.8rem; color:#555;");
            builder.AddContent(90, parentName);
            builder.CloseElement();

            builder.OpenElement(92, "td");
            builder.OpenElement(93, "button");
            builder.AddAttribute(94, "class", "admin-btn-small");
            builder.AddAttribute(95, "data-tooltip", TooltipTextSvc.Get("TSS_EditStructure"));
            // The foreach variable is a fresh variable per iteration in C#, so each button's
            // lambda acts on its own row's structure.
            builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditStructure(s)));
            builder.AddContent(97, "Edit");
            builder.CloseElement();
            builder.OpenElement(99, "button");
            builder.AddAttribute(100, "class", "admin-btn-small");
            builder.AddAttribute(101, "data-tooltip", TooltipTextSvc.Get("TSS_ConfigureJoins"));
            builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfigureJoins(s)));
            builder.AddContent(103, "Joins");
            builder.CloseElement();
            builder.OpenElement(105, "button");
            builder.AddAttribute(106, "class", "admin-btn-small");
            builder.AddAttribute(107, "data-tooltip", TooltipTextSvc.Get("TSS_ConfigureFields"));
            builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfigureFields(s)));
            builder.AddContent(109, "Fields");
            builder.CloseElement();
            builder.OpenElement(111, "button");
            builder.AddAttribute(112, "class", "admin-btn-small admin-btn-danger");
            builder.AddAttribute(113, "data-tooltip", TooltipTextSvc.Get("TSS_DeleteStructure"));
            builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteStructure(s)));
            builder.AddContent(115, "Delete");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the add/edit modal over `editingStructure`. The heading picks "Add" when
    /// SideStructureKey is 0, which is the default for the object that AddNew creates.
    /// </summary>
    private void RenderForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "admin-modal-backdrop");
        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "admin-modal");
        builder.OpenElement(120, "h3");
        builder.AddContent(121, editingStructure.SideStructureKey == 0 ? "Add Side Structure" : "Edit Side Structure");
        builder.CloseElement();
        // Shows only the first failed validation message or the read-only message from
        // SaveStructure.
        if (!string.IsNullOrEmpty(formError))
        {
            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "class", "login-error");
            builder.AddContent(124, formError);
            builder.CloseElement();
        }

        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "login-field");
        builder.AddMarkupContent(127, "<label>Display Name</label>");
        builder.OpenElement(128, "input");
        builder.AddAttribute(129, "type", "text");
        builder.AddAttribute(130, "placeholder", "e.g. Materials");
        builder.AddAttribute(131, "value", BindConverter.FormatValue(editingStructure.DisplayName));
        // The change binder writes DisplayName when the input commits its change.
        // SetUpdatesAttributeName tells Blazor that the DOM's value attribute is updated by this
        // binding.
        builder.AddAttribute(132, "onchange", EventCallback.Factory.CreateBinder(this, value => editingStructure.DisplayName = value, editingStructure.DisplayName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(134, "div");
        builder.AddAttribute(135, "class", "login-field");
        builder.AddMarkupContent(136, "<label>Table <span class=\"field-hint\">(select from database)</span></label>");
        // While LoadTables is awaiting, the picker shows a loading note. An empty table list
        // afterwards is reported as a connection problem, whatever the cause.
        if (isLoadingTables)
        {
            builder.AddMarkupContent(137, "<p style=\"font-size:0.85rem; color:#888;\">Loading tables...</p>");
        }
        else if (availableTables.Count == 0)
        {
            builder.AddMarkupContent(138, "<p style=\"font-size:0.85rem; color:#cc0000;\">Could not load tables — check data source connection.</p>");
        }
        else
        {
            builder.OpenElement(139, "input");
            builder.AddAttribute(140, "type", "text");
            builder.AddAttribute(141, "placeholder", "Search tables...");
            builder.AddAttribute(142, "style", "margin-bottom:0.4rem;");
            builder.AddAttribute(143, "value", BindConverter.FormatValue(tableSearchText));
            // Bound with oninput, so each keystroke updates `tableSearchText`, triggers a
            // re-render and recomputes FilteredTableGroups.
            builder.AddAttribute(144, "oninput", EventCallback.Factory.CreateBinder(this, value => tableSearchText = value, tableSearchText));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(146, "div");
            builder.AddAttribute(147, "style", "display:flex; gap:1rem; margin-bottom:0.4rem; font-size:0.82rem;");
            // The home-dataset checkbox appears only when a home dataset code was found for the
            // template's data source.
            if (!string.IsNullOrEmpty(homeDatasetCode))
            {
                builder.OpenElement(148, "label");
                builder.AddAttribute(149, "style", "font-weight:normal;");
                builder.OpenElement(150, "input");
                builder.AddAttribute(151, "type", "checkbox");
                builder.AddAttribute(152, "style", "margin-right:0.3rem;");
                builder.AddAttribute(153, "checked", BindConverter.FormatValue(onlyHomeDataset));
                builder.AddAttribute(154, "onchange", EventCallback.Factory.CreateBinder(this, value => onlyHomeDataset = value, onlyHomeDataset));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddContent(155, "Only ");
                builder.AddContent(156, homeDatasetCode);
                builder.AddContent(157, " tables");
                builder.CloseElement();
            }
            builder.OpenElement(158, "label");
            builder.AddAttribute(159, "style", "font-weight:normal;");
            builder.OpenElement(160, "input");
            builder.AddAttribute(161, "type", "checkbox");
            builder.AddAttribute(162, "style", "margin-right:0.3rem;");
            builder.AddAttribute(163, "checked", BindConverter.FormatValue(showHistoryTables));
            builder.AddAttribute(164, "onchange", EventCallback.Factory.CreateBinder(this, value => showHistoryTables = value, showHistoryTables));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(165, "Show history tables");
            builder.CloseElement();
            builder.CloseElement();

            // A size-8 listbox. Option values are expected as "schema.table" strings, which
            // OnTableSelected splits back into the schema and table names.
            builder.OpenElement(167, "select");
            builder.AddAttribute(168, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTableSelected));
            builder.AddAttribute(169, "size", "8");
            builder.AddAttribute(170, "style", "width:100%;");
            // For a new structure with SchemaName "dbo" and no table this is "dbo.", which matches
            // no option, so nothing is preselected.
            var selectedTable = editingStructure.SchemaName + "." + editingStructure.TableName;
            var groups = FilteredTableGroups;
            // A single group is listed flat without an optgroup header. Zero groups take the else
            // branch and produce an empty list.
            if (groups.Count == 1)
            {
                foreach (var table in groups[0].Tables)
                {
                    builder.OpenElement(171, "option");
                    builder.AddAttribute(172, "value", table);
                    builder.AddAttribute(173, "selected", table == selectedTable);
                    builder.AddContent(174, table);
                    builder.CloseElement();
                }
            }
            else
            {
                foreach (var group in groups)
                {
                    builder.OpenElement(175, "optgroup");
                    builder.AddAttribute(176, "label", group.Label);
                    foreach (var table in group.Tables)
                    {
                        builder.OpenElement(177, "option");
                        builder.AddAttribute(178, "value", table);
                        builder.AddAttribute(179, "selected", table == selectedTable);
                        builder.AddContent(180, table);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(182, "div");
        builder.AddAttribute(183, "class", "login-field");
        builder.OpenElement(184, "label");
        builder.AddMarkupContent(185, "Link Field ");
        builder.OpenElement(186, "span");
        builder.AddAttribute(187, "class", "field-hint");
        // The hint names the chosen table once one is set. Otherwise it tells the user to pick a
        // table first.
        if (!string.IsNullOrEmpty(editingStructure.TableName))
        {
            builder.OpenElement(188, "span");
            builder.AddContent(189, "(field on ");
            builder.OpenElement(190, "strong");
            builder.AddContent(191, editingStructure.TableName);
            builder.CloseElement();
            builder.AddContent(192, " that links to the parent level)");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(193, "<span>(field on the side structure table that links to the parent level — select a table first)</span>");
        }
        builder.CloseElement();
        builder.CloseElement();
        // The column dropdown appears only once the selected table's columns are loaded. The
        // free-text input below is always shown, and both write ParentLinkField.
        if (!isLoadingTables && availableColumns.Any())
        {
            builder.OpenElement(194, "select");
            // A null change value is stored as an empty string, so SaveStructure's whitespace
            // check treats it as missing.
            builder.AddAttribute(195, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => editingStructure.ParentLinkField = e.Value?.ToString() ?? string.Empty));
            builder.OpenElement(196, "option");
            builder.AddAttribute(197, "value");
            builder.AddContent(198, "-- Select a field --");
            builder.CloseElement();
            foreach (var col in availableColumns)
            {
                builder.OpenElement(199, "option");
                builder.AddAttribute(200, "value", col.ColumnName);
                builder.AddAttribute(201, "selected", col.ColumnName == editingStructure.ParentLinkField);
                builder.AddContent(202, col.ColumnName);
                builder.AddContent(203, " (");
                builder.AddContent(204, col.DataType);
                builder.AddMarkupContent(205, ")");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // Allows typing a link field name when no column list is available or the needed column is
        // not listed.
        builder.OpenElement(206, "input");
        builder.AddAttribute(207, "type", "text");
        builder.AddAttribute(208, "placeholder", "e.g. WorkOrderID");
        builder.AddAttribute(209, "style", "margin-top:0.4rem;");
        builder.AddAttribute(210, "value", BindConverter.FormatValue(editingStructure.ParentLinkField));
        builder.AddAttribute(211, "onchange", EventCallback.Factory.CreateBinder(this, value => editingStructure.ParentLinkField = value, editingStructure.ParentLinkField));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(213, "div");
        builder.AddAttribute(214, "class", "login-field");
        builder.OpenElement(215, "label");
        builder.AddMarkupContent(216, "Parent Match Field ");
        builder.OpenElement(217, "span");
        builder.AddAttribute(218, "class", "field-hint");
        builder.AddContent(219, "(field on ");
        builder.OpenElement(220, "strong");
        // Names the parent side structure's table for nested structures, or the level's display
        // name for root ones (see parentTableLabel).
        builder.AddContent(221, parentTableLabel);
        builder.CloseElement();
        builder.AddMarkupContent(222, " to match against — usually its primary key)");
        builder.CloseElement();
        builder.CloseElement();
        // `parentColumns` is filled by LoadTables and OnParentSideStructureChanged from the parent
        // structure's table or the level's table.
        if (!isLoadingTables && parentColumns.Any())
        {
            builder.OpenElement(223, "select");
            builder.AddAttribute(224, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => editingStructure.ParentKeyField = e.Value?.ToString() ?? string.Empty));
            builder.OpenElement(225, "option");
            builder.AddAttribute(226, "value");
            builder.AddContent(227, "-- Select a field --");
            builder.CloseElement();
            foreach (var col in parentColumns)
            {
                builder.OpenElement(228, "option");
                builder.AddAttribute(229, "value", col.ColumnName);
                builder.AddAttribute(230, "selected", col.ColumnName == editingStructure.ParentKeyField);
                builder.AddContent(231, col.ColumnName);
                builder.AddContent(232, " (");
                builder.AddContent(233, col.DataType);
                builder.AddMarkupContent(234, ")");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.OpenElement(235, "input");
        builder.AddAttribute(236, "type", "text");
        builder.AddAttribute(237, "placeholder", "e.g. WorkOrderID");
        builder.AddAttribute(238, "style", "margin-top:0.4rem;");
        builder.AddAttribute(239, "value", BindConverter.FormatValue(editingStructure.ParentKeyField));
        builder.AddAttribute(240, "onchange", EventCallback.Factory.CreateBinder(this, value => editingStructure.ParentKeyField = value, editingStructure.ParentKeyField));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(242, "div");
        builder.AddAttribute(243, "class", "login-field");
        builder.AddMarkupContent(244, "<label>Display Order</label>");
        builder.OpenElement(245, "input");
        builder.AddAttribute(246, "type", "number");
        // Formatted and parsed with the invariant culture, so the number input's value does not
        // depend on the server's culture.
        builder.AddAttribute(247, "value", BindConverter.FormatValue(editingStructure.DisplayOrder, CultureInfo.InvariantCulture));
        builder.AddAttribute(248, "onchange", EventCallback.Factory.CreateBinder(this, value => editingStructure.DisplayOrder = value, editingStructure.DisplayOrder, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(250, "div");
        builder.AddAttribute(251, "class", "login-field");
        builder.OpenElement(252, "label");
        builder.OpenElement(253, "input");
        builder.AddAttribute(254, "type", "checkbox");
        builder.AddAttribute(255, "style", "margin-right:0.4rem;");
        // Pre-checked for new structures because AddNew sets IsCollapsible to true.
        builder.AddAttribute(256, "checked", BindConverter.FormatValue(editingStructure.IsCollapsible));
        builder.AddAttribute(257, "onchange", EventCallback.Factory.CreateBinder(this, value => editingStructure.IsCollapsible = value, editingStructure.IsCollapsible));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(258, "Collapsible on detail page");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(260, "div");
        builder.AddAttribute(261, "class", "login-field");
        builder.AddMarkupContent(262, "<label>Parent Side Structure <span class=\"field-hint\">(optional — for nested structures)</span></label>");
        builder.OpenElement(263, "select");
        builder.AddAttribute(264, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnParentSideStructureChanged));
        builder.OpenElement(265, "option");
        builder.AddAttribute(266, "value");
        builder.AddMarkupContent(267, "— None (root structure) —");
        builder.CloseElement();
        // Only the structure being edited is filtered out by key. Every other entry in the flat
        // list, at any depth, is offered as a parent.
        foreach (var candidate in structures.Where(s => s.SideStructureKey != editingStructure.SideStructureKey))
        {
            builder.OpenElement(268, "option");
            // Option values are integer keys as text. OnParentSideStructureChanged parses them
            // back with int.TryParse.
            builder.AddAttribute(269, "value", candidate.SideStructureKey);
            builder.AddAttribute(270, "selected", editingStructure.ParentSideStructureKey == candidate.SideStructureKey);
            builder.AddContent(271, candidate.DisplayName);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(273, "div");
        builder.AddAttribute(274, "class", "admin-modal-actions");
        builder.OpenElement(275, "button");
        builder.AddAttribute(276, "class", "admin-btn");
        builder.AddAttribute(277, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveStructure));
        // The Save button is disabled while SaveStructure awaits the service, which blocks a
        // second click during that time.
        builder.AddAttribute(278, "disabled", isSaving);
        builder.AddContent(279, isSaving ? "Saving..." : "Save");
        builder.CloseElement();
        builder.OpenElement(281, "button");
        builder.AddAttribute(282, "class", "admin-btn-secondary");
        builder.AddAttribute(283, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelForm));
        builder.AddContent(284, "Cancel");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the delete confirmation for `deletingStructure`. The null-conditional lets the
    /// dialog render with an empty name if no structure is set.
    /// </summary>
    private void RenderDeleteConfirm(RenderTreeBuilder builder)
    {
        builder.OpenElement(285, "div");
        builder.AddAttribute(286, "class", "admin-modal-backdrop");
        builder.OpenElement(287, "div");
        builder.AddAttribute(288, "class", "admin-modal");
        builder.AddMarkupContent(289, "<h3>Delete Side Structure</h3>");
        builder.OpenElement(290, "p");
        builder.AddContent(291, "Are you sure you want to delete ");
        builder.OpenElement(292, "strong");
        builder.AddContent(293, deletingStructure?.DisplayName);
        builder.CloseElement();
        builder.AddContent(294, "?");
        builder.CloseElement();
        builder.AddMarkupContent(296, "<p style=\"font-size:0.85rem; color:#cc0000;\">This will also delete all joins, fields, and any child side structures.</p>");
        // `deleteError` is set only by ConfirmDelete's read-only check, and cleared each time
        // DeleteStructure opens the dialog.
        if (!string.IsNullOrEmpty(deleteError))
        {
            builder.OpenElement(297, "div");
            builder.AddAttribute(298, "class", "login-error");
            builder.AddContent(299, deleteError);
            builder.CloseElement();
        }
        builder.OpenElement(300, "div");
        builder.AddAttribute(301, "class", "admin-modal-actions");
        builder.OpenElement(302, "button");
        builder.AddAttribute(303, "class", "admin-btn admin-btn-danger");
        builder.AddAttribute(304, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
        builder.AddContent(305, "Delete");
        builder.CloseElement();
        builder.OpenElement(307, "button");
        builder.AddAttribute(308, "class", "admin-btn-secondary");
        // Cancel only hides the dialog. `deletingStructure` is left set until the next
        // DeleteStructure replaces it.
        builder.AddAttribute(309, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showDeleteConfirm = false));
        builder.AddContent(310, "Cancel");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Loads in dependency order. The template gives the data source key (0 if the template is
    /// missing). That key finds the home dataset. All datasets feed the name lookup, the level list
    /// supplies the name and table, and finally the side-structure tree is loaded. `isLoading` is
    /// cleared last, so the list renders only after everything has been fetched.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await TooltipTextSvc.EnsureLoadedAsync();
        var template = await ConfigService.GetTemplateAsync(TemplateKey);
        dataSourceKey = template?.DataSourceKey ?? 0;
        var homeDs = await ConfigService.GetDatasetByDataSourceKeyAsync(dataSourceKey);
        homeDatasetCode = homeDs?.DatasetCode;
        var allDatasets = await ConfigService.GetAllDatasetsAsync();
        // ToDictionary throws ArgumentException if two datasets share a code under the
        // case-insensitive comparer, for example "ab" and "AB".
        datasetNameLookup = allDatasets.ToDictionary(d => d.DatasetCode, d => d.Name, StringComparer.OrdinalIgnoreCase);
        var levels = await ConfigService.GetTemplateLevelsAsync(TemplateKey);
        // A missing level falls back to "Unknown Level", schema "dbo" and an empty table name. The
        // empty table name stops parent-column loading for root structures.
        var currentLevel = levels.FirstOrDefault(l => l.LevelKey == LevelKey);
        levelName = currentLevel?.DisplayName ?? "Unknown Level";
        levelSchemaName = currentLevel?.SchemaName ?? "dbo";
        levelTableName = currentLevel?.TableName ?? string.Empty;
        structures = await ConfigService.GetLevelSideStructuresAsync(LevelKey);
        // Replaces the root list with a pre-order flat list, so every level of nesting is
        // searchable by key and shown in the table.
        structures = FlattenTree(structures);
        isLoading = false;
    }

    /// <summary>
    /// Pre-order, depth-first flattening. Roots A (children B and C, where C has child D) and E
    /// become A, B, C, D, E. Each node's Children must be a non-null list, because the recursion
    /// enumerates it directly.
    /// </summary>
    private List<ConfigLevelSideStructure> FlattenTree(List<ConfigLevelSideStructure> roots)
    {
        var flat = new List<ConfigLevelSideStructure>();
        foreach (var r in roots)
        {
            flat.Add(r);
            flat.AddRange(FlattenTree(r.Children));
        }
        return flat;
    }

    /// <summary>
    /// Recomputed on every access, so each render filters the tables again. When the home-dataset
    /// checkbox is off, null is passed as the dataset code.
    /// </summary>
    private List<TableGroup> FilteredTableGroups =>
        SchemaService.GroupAndFilterTables(availableTables, tableSearchText, showHistoryTables, onlyHomeDataset ? homeDatasetCode : null, datasetNameLookup);

    /// <summary>
    /// Looks up the parent in the flat list. For example, parent key 7 with TableName "Materials"
    /// gives "Materials". No parent key, an unknown key, or a parent whose TableName is null falls
    /// back to `levelName`.
    /// </summary>
    private string parentTableLabel => editingStructure.ParentSideStructureKey.HasValue
        ? structures.FirstOrDefault(s => s.SideStructureKey == editingStructure.ParentSideStructureKey.Value)?.TableName ?? levelName
        : levelName;

    /// <summary>
    /// An empty value makes the structure a root and reloads the level table's columns. A numeric
    /// value sets that parent and loads its table's columns. If the parent has no table,
    /// `parentColumns` keeps its previous list. In every case, including a value that fails to
    /// parse, ParentKeyField is cleared, because the old match field may not exist on the new
    /// parent.
    /// </summary>
    private async Task OnParentSideStructureChanged(ChangeEventArgs e)
    {
        var val = e.Value?.ToString();
        if (string.IsNullOrEmpty(val))
        {
            editingStructure.ParentSideStructureKey = null;
            if (!string.IsNullOrEmpty(levelTableName))
                parentColumns = await SchemaService.GetColumnsAsync(dataSourceKey, levelSchemaName, levelTableName);
        }
        else if (int.TryParse(val, out var key))
        {
            editingStructure.ParentSideStructureKey = key;
            var parent = structures.FirstOrDefault(s => s.SideStructureKey == key);
            if (parent != null && !string.IsNullOrEmpty(parent.TableName))
                parentColumns = await SchemaService.GetColumnsAsync(dataSourceKey, parent.SchemaName, parent.TableName);
        }
        editingStructure.ParentKeyField = string.Empty;
    }

    private async Task LoadTables()
    {
        // Blazor renders after the handler's first incomplete await, so the picker shows its
        // loading note until this method ends. The dataset filter default below works like this:
        // with home code "AB", an empty TableName or "AB_Orders" turns it on, and "XY_Orders"
        // turns it off.
        isLoadingTables = true;
        tableSearchText = string.Empty;
        // Clearing the search first means a previous session's search text never hides tables in a
        // newly opened form.
        availableTables = await SchemaService.GetTablesAsync(dataSourceKey);

        // Default the dataset filter: ON when no side structure / pre-save;
        // when editing an existing one, ON only if its current value is in the
        // home dataset, otherwise OFF so the saved value isn't hidden.
        onlyHomeDataset = homeDatasetCode != null
            && (string.IsNullOrEmpty(editingStructure.TableName)
                || editingStructure.TableName.StartsWith(homeDatasetCode + "_", StringComparison.OrdinalIgnoreCase));

        // Uses the same rule as OnParentSideStructureChanged to pick the table whose columns fill
        // the Parent Match Field dropdown. When neither branch loads, `parentColumns` keeps
        // whatever it held before.
        if (editingStructure.ParentSideStructureKey.HasValue)
        {
            var parent = structures.FirstOrDefault(s => s.SideStructureKey == editingStructure.ParentSideStructureKey.Value);
            if (parent != null && !string.IsNullOrEmpty(parent.TableName))
                parentColumns = await SchemaService.GetColumnsAsync(dataSourceKey, parent.SchemaName, parent.TableName);
        }
        else if (!string.IsNullOrEmpty(levelTableName))
        {
            parentColumns = await SchemaService.GetColumnsAsync(dataSourceKey, levelSchemaName, levelTableName);
        }

        isLoadingTables = false;
    }

    /// <summary>
    /// Splits at the first dot only. "dbo.Orders" gives schema "dbo" and table "Orders", and
    /// "sales.Order.Lines" gives "sales" and "Order.Lines". A value without a dot is ignored.
    /// ParentLinkField is kept as it is, even if it is not a column of the new table.
    /// </summary>
    private async Task OnTableSelected(ChangeEventArgs e)
    {
        var val = e.Value?.ToString() ?? string.Empty;
        if (string.IsNullOrEmpty(val))
            return;

        var parts = val.Split('.', 2);
        if (parts.Length == 2)
        {
            editingStructure.SchemaName = parts[0];
            editingStructure.TableName = parts[1];
            availableColumns = await SchemaService.GetColumnsAsync(dataSourceKey, editingStructure.SchemaName, editingStructure.TableName);
        }
    }

    /// <summary>
    /// The new object keeps SideStructureKey 0, which the form heading treats as "Add".
    /// DisplayOrder counts every flattened structure, nested ones included, so 3 existing entries
    /// give 4. The form opens before LoadTables, so its loading state is visible.
    /// </summary>
    private async Task AddNew()
    {
        editingStructure = new ConfigLevelSideStructure
        {
            LevelKey = LevelKey,
            SchemaName = "dbo",
            DisplayOrder = structures.Count + 1,
            IsCollapsible = true
        };
        formError = string.Empty;
        availableColumns = new List<ColumnInfo>();
        showForm = true;
        await LoadTables();
    }

    /// <summary>
    /// Copies each editable field into a new object, so form edits do not touch the listed row
    /// until SaveStructure reloads the list. Children are not copied. The form opens only after
    /// tables and columns have loaded. If the structure has no table, `availableColumns` is left as
    /// it was.
    /// </summary>
    private async Task EditStructure(ConfigLevelSideStructure s)
    {
        editingStructure = new ConfigLevelSideStructure
        {
            SideStructureKey = s.SideStructureKey,
            LevelKey = s.LevelKey,
            DisplayName = s.DisplayName,
            SchemaName = s.SchemaName,
            TableName = s.TableName,
            ParentLinkField = s.ParentLinkField,
            ParentKeyField = s.ParentKeyField,
            DisplayOrder = s.DisplayOrder,
            IsCollapsible = s.IsCollapsible,
            ParentSideStructureKey = s.ParentSideStructureKey
        };
        formError = string.Empty;
        await LoadTables();
        if (!string.IsNullOrEmpty(s.TableName))
            availableColumns = await SchemaService.GetColumnsAsync(dataSourceKey, s.SchemaName, s.TableName);
        showForm = true;
    }

    /// <summary>
    /// Only opens the confirmation dialog. Nothing is deleted until ConfirmDelete runs.
    /// </summary>
    private void DeleteStructure(ConfigLevelSideStructure s)
    {
        deletingStructure = s;
        deleteError = string.Empty;
        showDeleteConfirm = true;
    }

    /// <summary>
    /// In read-only mode the dialog stays open with an error. Otherwise the delete is followed by a
    /// reload and flatten of the whole tree, so removed entries disappear from the list. A null
    /// `deletingStructure` just closes the dialog.
    /// </summary>
    private async Task ConfirmDelete()
    {
        if (AuthState.IsDesignerReadOnly)
        {
            deleteError = "Read-only mode is enabled — changes cannot be saved.";
            return;
        }
        if (deletingStructure != null)
        {
            await ConfigService.DeleteSideStructureAsync(deletingStructure.SideStructureKey);
            structures = FlattenTree(await ConfigService.GetLevelSideStructuresAsync(LevelKey));
        }
        showDeleteConfirm = false;
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, so only one message shows at a
    /// time. Whitespace-only values count as missing.
    /// </summary>
    private async Task SaveStructure()
    {
        if (AuthState.IsDesignerReadOnly)
        {
            formError = "Read-only mode is enabled — changes cannot be saved.";
            return;
        }
        if (string.IsNullOrWhiteSpace(editingStructure.DisplayName))
        {
            formError = "Please enter a display name.";
            return;
        }
        if (string.IsNullOrWhiteSpace(editingStructure.TableName))
        {
            formError = "Please select a table.";
            return;
        }
        if (string.IsNullOrWhiteSpace(editingStructure.ParentLinkField))
        {
            formError = "Please enter the parent link field.";
            return;
        }
        if (string.IsNullOrWhiteSpace(editingStructure.ParentKeyField))
        {
            formError = "Please enter the parent key field.";
            return;
        }

        isSaving = true;
        formError = string.Empty;
        // After the save, the tree is reloaded rather than patched locally, so the list and parent
        // lookups reflect what the service stored.
        await ConfigService.SaveSideStructureAsync(editingStructure);
        structures = FlattenTree(await ConfigService.GetLevelSideStructuresAsync(LevelKey));
        isSaving = false;
        showForm = false;
    }

    /// <summary>
    /// `editingStructure` is left in place. The next AddNew or EditStructure replaces it.
    /// </summary>
    private void CancelForm()
    {
        showForm = false;
        formError = string.Empty;
    }

    /// <summary>
    /// Passes the structure's key in the route, so the joins page works on the saved record, not on
    /// the form copy.
    /// </summary>
    private void ConfigureJoins(ConfigLevelSideStructure s)
    {
        Navigation.NavigateTo($"/admin/templates/{TemplateKey}/levels/{LevelKey}/sidestructures/{s.SideStructureKey}/joins");
    }

    private void ConfigureFields(ConfigLevelSideStructure s)
    {
        Navigation.NavigateTo($"/admin/templates/{TemplateKey}/levels/{LevelKey}/sidestructures/{s.SideStructureKey}/fields");
    }

    private void GoBack()
    {
        Navigation.NavigateTo($"/admin/templates/{TemplateKey}/levels");
    }

    /// <summary>
    /// Starts true so the first render shows "Loading..." instead of the empty-list message.
    /// </summary>
    private bool isLoading = true;
    private bool isLoadingTables;
    private bool showForm;
    private bool showDeleteConfirm;
    private bool isSaving;
    private ConfigLevelSideStructure? deletingStructure;
    private int dataSourceKey;
    private bool showHistoryTables;
    private string? homeDatasetCode;
    /// <summary>
    /// Flat pre-order list from FlattenTree. Every key lookup and parent dropdown on this page
    /// reads it.
    /// </summary>
    private List<ConfigLevelSideStructure> structures = new();
    private List<string> availableTables = new();
    private List<ColumnInfo> availableColumns = new();
    private List<ColumnInfo> parentColumns = new();
    /// <summary>
    /// A detached copy that the form binds to. It is replaced by each AddNew or EditStructure call.
    /// </summary>
    private ConfigLevelSideStructure editingStructure = new();
    private string levelName = string.Empty;
    private string levelSchemaName = "dbo";
    private string levelTableName = string.Empty;
    private string formError = string.Empty;
    private string deleteError = string.Empty;
    private string tableSearchText = string.Empty;
    /// <summary>
    /// Defaults to true but is recomputed by LoadTables whenever a form opens.
    /// </summary>
    private bool onlyHomeDataset = true;
    /// <summary>
    /// Maps dataset codes to names without regard to case. It is passed to SchemaService for table
    /// grouping.
    /// </summary>
    private Dictionary<string, string> datasetNameLookup = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a fragment with its own sequence numbers starting at 0, separate from the page's
    /// numbers. If the tooltip text is empty it emits nothing, so the header shows only its label.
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
}
