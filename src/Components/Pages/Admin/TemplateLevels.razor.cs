/*
 * Lists the levels of one template in a grid, edits them in a modal form and deletes them behind a
 * confirm dialog, all written as a hand-built Blazor render tree. OnInitializedAsync loads the
 * template, every connection, every dataset and the levels. LoadLevelStatus then fills the
 * per-level field, join and side-structure maps that the grid's indicator columns read. Opening
 * the form copies a level into editingLevel, chooses a connection in selectedLevelDataSourceKey
 * and calls LoadTables, which can chain into DetectPrimaryKey; picking a table runs detection
 * again. SaveLevel and ConfirmDelete write through ConfigService and then reload levels and their
 * status, while MoveLevel swaps LevelOrder on the loaded objects in place and saves both rows.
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
/// Designer page for the levels belonging to one template. Supports full CRUD
/// (the data grid below lets you edit, reorder, and delete levels too) plus
/// navigating into each level to manage its fields, side structures, and
/// joins.
/// </summary>
[Authorize(Policy = "DesignerAccess")]
[Route("/admin/templates/{TemplateKey:int}/levels")]
public class TemplateLevels : ComponentBase
{
    /// <summary>
    /// Starts true so that any render while OnInitializedAsync is still awaiting shows "Loading..."
    /// instead of the empty-state message.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// The template's levels as ConfigService returns them. SaveLevel and ConfirmDelete replace the
    /// whole list, but MoveLevel changes LevelOrder on these objects in place. The grid sorts by
    /// LevelOrder on every render, so that in-place swap is enough to reorder the rows.
    /// </summary>
    private List<VisualNavigator.ConfigModels.ConfigTemplateLevel> levels = new();
    /// <summary>
    /// Table names for the connection in selectedLevelDataSourceKey, as "schema.table" strings;
    /// OnTableSelected splits them at the first dot. When the list is empty, the form shows a
    /// connection error instead of a table picker.
    /// </summary>
    private List<string> availableTables = new();
    /// <summary>
    /// Filled only when DetectPrimaryKey finds no key, to supply the options of the manual primary
    /// key picker; otherwise kept as an empty list.
    /// </summary>
    private List<ColumnInfo> availableColumns = new();
    /// <summary>
    /// True while LoadTables awaits SchemaService, so the form shows "Loading tables..." in place
    /// of the picker.
    /// </summary>
    private bool isLoadingTables;
    /// <summary>
    /// True while DetectPrimaryKey awaits its schema calls; the form checks it before
    /// pkNotDetected.
    /// </summary>
    private bool isDetectingPrimaryKey;
    /// <summary>
    /// Switches the form's key section from showing the detected key to a dropdown for choosing it
    /// by hand. Each table or connection change clears it.
    /// </summary>
    private bool pkNotDetected;
    /// <summary>
    /// Opens the level modal. AddNew and EditLevel set it only after their awaited table load has
    /// finished.
    /// </summary>
    private bool showForm;
    private bool showDeleteConfirm;
    /// <summary>
    /// Disables the Save button and changes its caption while SaveLevel awaits, so the click can't
    /// start a second save in the meantime.
    /// </summary>
    private bool isSaving;

    /// <summary>
    /// Per-level field counts, keyed by LevelKey — drives the Fields
    /// indicator column in the grid. Reloaded alongside <see cref="levels"/>
    /// on every save/delete.
    /// </summary>
    private Dictionary<int, int> levelFieldCounts = new();
    /// <summary>
    /// Full field lists per LevelKey. The grid counts ShowOnTile and ShowOnTooltip fields from it,
    /// and GetFieldTooltip lists the tile fields. A level that is missing here counts as having
    /// zero fields.
    /// </summary>
    private Dictionary<int, List<VisualNavigator.ConfigModels.ConfigTemplateLevelField>> levelFields = new();
    /// <summary>
    /// Relationships per LevelKey. A non-empty list for any level disables the move buttons on
    /// every row, and its entries make up the hover summary in the Joins column.
    /// </summary>
    private Dictionary<int, List<VisualNavigator.ConfigModels.ConfigTemplateLevelRelationship>> levelJoins = new();
    /// <summary>
    /// LevelKeys whose side structure has fields configured, as returned in the first part of
    /// SplitSideStructureLevelsByFieldsAsync's result.
    /// </summary>
    private HashSet<int> sideStructureLevels = new();
    /// <summary>
    /// LevelKeys with a side structure but no fields. The grid checks sideStructureLevels first, so
    /// a key that is in both sets shows the ✓.
    /// </summary>
    private HashSet<int> incompleteSideStructureLevels = new();
    /// <summary>
    /// Working copy that the form binds to. EditLevel builds a new object, so typing in the form
    /// never changes the row in levels. LevelKey 0 marks a new level and gives the modal the title
    /// "Add Level".
    /// </summary>
    private VisualNavigator.ConfigModels.ConfigTemplateLevel editingLevel = new();
    /// <summary>
    /// Shown in the page header; OnInitializedAsync sets it to "Unknown Template" when the template
    /// can't be found.
    /// </summary>
    private string templateName = string.Empty;
    /// <summary>
    /// Validation or save error shown at the top of the modal. Opening the form or cancelling it
    /// clears it.
    /// </summary>
    private string formError = string.Empty;
    /// <summary>
    /// Shown inside the delete dialog; currently set only by the read-only check in ConfirmDelete.
    /// </summary>
    private string deleteError = string.Empty;
    /// <summary>
    /// Shown above the grid. MoveLevel clears it on each move and sets it when read-only mode
    /// blocks a move.
    /// </summary>
    private string listMessage = string.Empty;
    /// <summary>
    /// The level the delete dialog asks about. DeleteLevel sets it, and it stays set after Cancel
    /// until the next DeleteLevel replaces it.
    /// </summary>
    private VisualNavigator.ConfigModels.ConfigTemplateLevel? deletingLevel;

    /// <summary>
    /// The template's own connection. A level's table can come from a
    /// different connection — all of them are kept in
    /// <see cref="allDataSources"/>.
    /// </summary>
    private int dataSourceKey;

    /// <summary>All configured connections.</summary>
    private List<ConfigDataSource> allDataSources = new();
    /// <summary>
    /// The connection the form currently lists tables from. SaveLevel turns it into a DataSourceKey
    /// override, or into null when it equals dataSourceKey.
    /// </summary>
    private int selectedLevelDataSourceKey;
    /// <summary>
    /// Text typed into the table search box. LoadTables resets it each time, so switching
    /// connections starts with an unfiltered list.
    /// </summary>
    private string tableSearchText = string.Empty;
    /// <summary>
    /// Passed to GroupAndFilterTables; the form's "Show history tables" checkbox binds to it, and
    /// it keeps its value across connection switches.
    /// </summary>
    private bool showHistoryTables;
    /// <summary>
    /// When true, FilteredTableGroups passes homeDatasetCode to GroupAndFilterTables; when false it
    /// passes null. LoadTables recomputes it after every table load.
    /// </summary>
    private bool onlyHomeDataset = true;
    /// <summary>
    /// DatasetCode of the dataset registered on the selected connection, or null when no dataset is
    /// registered on it.
    /// </summary>
    private string? homeDatasetCode;
    /// <summary>
    /// Dataset code to dataset name, ignoring case, passed to GroupAndFilterTables. ToDictionary
    /// throws if two datasets share a code that differs only in case.
    /// </summary>
    private Dictionary<string, string> datasetNameLookup = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// DataSourceKeys that at least one dataset registers; datasets with no DataSourceKey are left
    /// out.
    /// </summary>
    private HashSet<int> workbookDataSourceKeys = new();

    /// <summary>
    /// Database Connections offered in this template's Level modal as a source
    /// for its table. When the template's own connection is registered by a
    /// dataset, only dataset-registered connections are offered. Otherwise a
    /// SQL Server template connection offers itself, every dataset-registered
    /// connection and every SQL Server connection; any other template
    /// connection offers only itself. Switching the picked source to a
    /// connection other than the template's own records a per-level
    /// <see cref="VisualNavigator.ConfigModels.ConfigTemplateLevel.DataSourceKey"/>
    /// override.
    /// </summary>
    private List<ConfigDataSource> PickableDataSources
    {
        // Rebuilt from allDataSources on every read; RenderLevelForm reads it once per render into
        // a local.
        get
        {
            // Example: the template uses connection 5 and datasets register 5 and 7. Only 5 and 7
            // are offered, even if other SQL Server connections exist.
            if (workbookDataSourceKeys.Contains(dataSourceKey))
            {
                return allDataSources.Where(d => workbookDataSourceKeys.Contains(d.DataSourceKey)).ToList();
            }

            // own is null when the template has no connection (dataSourceKey 0) or its key isn't
            // among the loaded connections. In that case the Where below matches nothing, the list
            // is empty and the form shows no selector.
            var own = allDataSources.FirstOrDefault(d => d.DataSourceKey == dataSourceKey);
            if (own == null || own.ProviderType != "SqlServer")
            {
                // Template's own connection isn't in the list (or isn't a
                // SQL Server connection) — offer only the template's own
                // connection.
                return allDataSources.Where(d => d.DataSourceKey == dataSourceKey).ToList();
            }

            // Example: own connection 3 is SqlServer, a dataset registers 7, and 9 is another
            // SqlServer connection. The picker offers 3, 7 and 9, while a non-SqlServer connection
            // 11 that no dataset registers is left out.
            return allDataSources
                .Where(d => d.DataSourceKey == dataSourceKey
                    || workbookDataSourceKeys.Contains(d.DataSourceKey)
                    || d.ProviderType == "SqlServer")
                .ToList();
        }
    }

    /// <summary>
    /// Route value, constrained to int by the route template. OnInitializedAsync, AddNew, the
    /// navigation methods and the reloads after save, delete and move all read it.
    /// </summary>
    [Parameter] public int TemplateKey { get; set; }

    /// <summary>
    /// Checked twice: during rendering to choose between the page and the access-denied box, and
    /// again in each write handler for read-only mode.
    /// </summary>
    [Inject] private AppAuthStateProvider AuthState { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ConfigService ConfigService { get; set; } = null!;
    [Inject] private SchemaService SchemaService { get; set; } = null!;
    /// <summary>
    /// Supplies every tooltip and info text on the page by key; OnInitializedAsync calls
    /// EnsureLoadedAsync before anything else.
    /// </summary>
    [Inject] private TooltipTextService TooltipTextSvc { get; set; } = null!;

    /// <summary>
    /// Builds the ⓘ marker for a header cell, with its text in data-info. Keys with no text render
    /// nothing at all, so the header shows just its label. Its sequence numbers only count within
    /// this fragment.
    /// </summary>
    private RenderFragment InfoIcon(string key) => builder =>
    {
        // Looked up when the fragment renders, not when InfoIcon is called.
        var text = TooltipTextSvc.Get(key);
        if (string.IsNullOrEmpty(text)) return;
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "admin-th-info");
        builder.AddAttribute(2, "data-info", text);
        builder.AddContent(3, "ⓘ");
        builder.CloseElement();
    };

    /// <summary>
    /// Recomputed on every read from the current search text, history flag and home-dataset choice,
    /// so typing in the search box regroups the list on the next render.
    /// </summary>
    private List<TableGroup> FilteredTableGroups =>
        SchemaService.GroupAndFilterTables(availableTables, tableSearchText, showHistoryTables,
            onlyHomeDataset ? homeDatasetCode : null, datasetNameLookup);

    /// <summary>
    /// Sequence numbers are fixed per call site and rise through each method so Blazor's diff can
    /// match frames between renders. Loops reuse the same numbers for every item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page title is set even when access is denied, so the tab reads the same in both
        // cases.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Template Levels")));
        builder.CloseComponent();

        // Render-time check alongside the Authorize attribute: anyone not logged in, or without
        // designer access, gets a login prompt and nothing else.
        if (!AuthState.IsLoggedIn || !AuthState.HasDesignerAccess)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "login-container");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "login-box");
            builder.AddMarkupContent(7, "<h2>Access Denied</h2>");
            builder.AddMarkupContent(8, "<p>You must be logged in as an admin to view this page.</p>");
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "login-btn");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/login")));
            builder.AddContent(12, "Go to Login");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // All three elements opened for the denied box are closed before returning, keeping
            // the render tree balanced.
            return;
        }

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "admin-container");

        // The banner only informs; SaveLevel, ConfirmDelete and MoveLevel each check read-only
        // mode again and refuse to write.
        if (AuthState.IsDesignerReadOnly)
        {
            builder.AddMarkupContent(15, "<div class=\"admin-readonly-banner\">View only — read-only Designer mode is enabled. Changes cannot be saved.</div>");
        }

        // Set by MoveLevel, for example when read-only mode blocks a move.
        if (!string.IsNullOrEmpty(listMessage))
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "login-error");
            builder.AddAttribute(18, "style", "margin-bottom:1rem;");
            builder.AddContent(19, listMessage);
            builder.CloseElement();
        }

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "admin-page-header");
        builder.OpenElement(22, "div");
        builder.OpenElement(23, "h2");
        builder.AddContent(24, templateName);
        builder.AddMarkupContent(25, " — Levels");
        builder.CloseElement();
        builder.AddMarkupContent(26, "<p class=\"admin-welcome\">Define the drill-down hierarchy for this template</p>");
        builder.CloseElement();
        builder.OpenElement(27, "div");
        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "class", "admin-btn");
        builder.AddAttribute(30, "data-tooltip", TooltipTextSvc.Get("TL_AddLevel"));
        // AddNew is async; the EventCallback awaits it and re-renders afterwards, so the modal
        // appears only once the tables have loaded.
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNew));
        builder.AddContent(32, "+ Add Level");
        builder.CloseElement();
        builder.AddContent(33, " ");
        builder.OpenElement(34, "button");
        builder.AddAttribute(35, "class", "admin-btn-secondary");
        builder.AddAttribute(36, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddContent(38, "← Back");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Loading beats empty, and empty beats the grid. The form and dialog are emitted after
        // this choice inside the same container, so they can open over the empty-state message
        // too.
        if (isLoading)
        {
            builder.AddMarkupContent(39, "<p>Loading...</p>");
        }
        else if (levels.Count == 0)
        {
            builder.AddMarkupContent(40, "<p class=\"admin-empty\">No levels configured yet. Click Add Level to get started.</p>");
        }
        else
        {
            RenderLevelGrid(builder);
        }

        if (showForm)
        {
            RenderLevelForm(builder);
        }

        if (showDeleteConfirm)
        {
            RenderDeleteConfirm(builder);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// One row per level in LevelOrder, with move buttons, the level's table details, five status
    /// indicators and its action buttons.
    /// </summary>
    private void RenderLevelGrid(RenderTreeBuilder builder)
    {
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "admin-table");
        builder.OpenElement(102, "table");
        builder.OpenElement(103, "thead");
        builder.OpenElement(104, "tr");
        builder.AddMarkupContent(105, "<th style=\"width:60px; padding:4px 4px;\">Order</th>");
        builder.AddMarkupContent(106, "<th>Display Name</th>");
        builder.AddMarkupContent(107, "<th>Schema</th>");
        builder.AddMarkupContent(108, "<th>Table</th>");
        builder.AddMarkupContent(109, "<th>Primary Key</th>");
        // Emits the five indicator headers, each with its info marker. The loop reuses sequence
        // numbers 110 to 113 for every header.
        foreach (var (label, infoKey) in new[]
        {
            ("Fields ", "TL_InfoFields"),
            ("Tile ", "TL_InfoTile"),
            ("Tooltip ", "TL_InfoTooltip"),
            ("Joins ", "TL_InfoJoins"),
            ("Side Structures ", "TL_InfoSideStructures")
        })
        {
            builder.OpenElement(110, "th");
            builder.AddAttribute(111, "style", "text-align:center;");
            builder.AddContent(112, label);
            builder.AddContent(113, InfoIcon(infoKey));
            builder.CloseElement();
        }
        builder.AddMarkupContent(114, "<th>Actions</th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(115, "tbody");
        // Sorted on every render, so the in-place LevelOrder swap in MoveLevel shows without a
        // reload. OrderBy is stable, so levels with equal LevelOrder keep ConfigService's order.
        var ordered = levels.OrderBy(l => l.LevelOrder).ToList();
        // Reordering is locked as soon as any level has joins.
        var anyLevelHasJoins = levelJoins.Values.Any(jl => jl.Any());
        // The loop variable and the values derived from it are declared inside the loop body, so
        // each row's lambdas capture their own level.
        for (var index = 0; index < ordered.Count; index++)
        {
            var level = ordered[index];
            // isFirst and isLast disable moving up from the top row and down from the bottom row.
            var isFirst = index == 0;
            var isLast = index == ordered.Count - 1;
            // Levels missing from the count map show as having zero fields.
            var fieldCount = levelFieldCounts.TryGetValue(level.LevelKey, out var count) ? count : 0;
            // Tile and tooltip counts come from the flags on each field; both are 0 when the level
            // has no field list.
            var tileCount = levelFields.TryGetValue(level.LevelKey, out var tileFields) ? tileFields.Count(f => f.ShowOnTile) : 0;
            var tooltipCount = levelFields.TryGetValue(level.LevelKey, out var tooltipFields) ? tooltipFields.Count(f => f.ShowOnTooltip) : 0;
            // A level with no entry is treated as having no joins.
            var joins = levelJoins.TryGetValue(level.LevelKey, out var foundJoins)
                ? foundJoins
                : new List<VisualNavigator.ConfigModels.ConfigTemplateLevelRelationship>();
            var hasJoins = joins.Any();
            // Any level with a LevelOrder above 1 needs a join. For orders 1, 2 and 3, levels 2
            // and 3 show a warning until they have one.
            var needsJoin = level.LevelOrder > 1;
            var joinsConfigured = !needsJoin || joins.Any();
            // Example: two joins give "A.Id → B.ParentId | A.Code → B.Code". With none, the text
            // depends on whether a join is required.
            var joinSummary = joins.Any()
                ? string.Join(" | ", joins.Select(j => j.ParentFieldExpression + " → " + j.ChildFieldExpression))
                : needsJoin ? "No joins configured" : "Not required for Level 1";

            builder.OpenElement(120, "tr");

            builder.OpenElement(121, "td");
            builder.AddAttribute(122, "style", "white-space:nowrap; padding:4px 4px;");
            builder.OpenElement(123, "button");
            builder.AddAttribute(124, "class", "admin-btn-small");
            builder.AddAttribute(125, "style", "padding:0.2rem 0.6rem; min-width:0; margin-right:2px;");
            // The up button is disabled on the first row and whenever any level of the template
            // has joins.
            builder.AddAttribute(126, "disabled", isFirst || hasJoins || anyLevelHasJoins);
            builder.AddAttribute(127, "data-tooltip", TooltipTextSvc.Get("TL_MoveUp"));
            // Passes -1 to move up (swap with the level before this one) and 1 below to move down.
            builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveLevel(level, -1)));
            builder.AddContent(129, "▲");
            builder.CloseElement();
            builder.AddContent(130, " ");
            builder.OpenElement(131, "button");
            builder.AddAttribute(132, "class", "admin-btn-small");
            builder.AddAttribute(133, "style", "padding:0.2rem 0.6rem; min-width:0;");
            builder.AddAttribute(134, "disabled", isLast || hasJoins || anyLevelHasJoins);
            builder.AddAttribute(135, "data-tooltip", TooltipTextSvc.Get("TL_MoveDown"));
            builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveLevel(level, 1)));
            builder.AddContent(137, "▼");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(138, "td");
            builder.AddContent(139, level.DisplayName);
            builder.CloseElement();
            builder.OpenElement(140, "td");
            builder.AddContent(141, level.SchemaName);
            builder.CloseElement();
            builder.OpenElement(142, "td");
            builder.AddContent(143, level.TableName);
            builder.CloseElement();

            builder.OpenElement(144, "td");
            // A warning appears when the level has no primary key; otherwise the key's name is
            // shown in muted text.
            if (string.IsNullOrEmpty(level.PrimaryKeyField))
            {
                builder.AddMarkupContent(145, "<span title=\"No primary key configured\" style=\"color:#cc0000; font-size:1rem;\">⚠</span>");
            }
            else
            {
                builder.OpenElement(146, "span");
                builder.AddAttribute(147, "style", "font-size:0.85rem; color:#555;");
                builder.AddContent(148, level.PrimaryKeyField);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Fields
            builder.OpenElement(150, "td");
            builder.AddAttribute(151, "style", "text-align:center;");
            // With no fields, the Tile and Tooltip columns below show a neutral dash instead of a
            // warning, so the warning appears only here.
            if (fieldCount == 0)
            {
                builder.AddMarkupContent(152, "<span title=\"No fields imported yet\" style=\"color:#cc0000; cursor:default; font-size:1rem;\">⚠</span>");
            }
            else
            {
                builder.AddMarkupContent(153, "<span style=\"color:#26b050; cursor:default; font-size:1rem;\">✓</span>");
                builder.OpenElement(154, "span");
                builder.AddAttribute(155, "style", "font-size:0.75rem; color:#888; margin-left:2px;");
                builder.AddContent(156, fieldCount);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Tile
            builder.OpenElement(160, "td");
            builder.AddAttribute(161, "style", "text-align:center;");
            if (fieldCount == 0)
            {
                builder.AddMarkupContent(162, "<span style=\"color:#aaa;\">—</span>");
            }
            else if (tileCount == 0)
            {
                builder.AddMarkupContent(163, "<span title=\"No fields set to show on tile\" style=\"color:#cc0000; cursor:default; font-size:1rem;\">⚠</span>");
            }
            else
            {
                builder.OpenElement(164, "span");
                // The ✓ hover text lists the tile fields in FieldOrder, built by GetFieldTooltip.
                builder.AddAttribute(165, "title", GetFieldTooltip(level.LevelKey));
                builder.AddAttribute(166, "style", "color:#26b050; cursor:default; font-size:1rem;");
                builder.AddContent(167, "✓");
                builder.CloseElement();
                builder.OpenElement(168, "span");
                builder.AddAttribute(169, "style", "font-size:0.75rem; color:#888; margin-left:2px;");
                builder.AddContent(170, tileCount);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Tooltip
            builder.OpenElement(175, "td");
            builder.AddAttribute(176, "style", "text-align:center;");
            if (fieldCount == 0)
            {
                builder.AddMarkupContent(177, "<span style=\"color:#aaa;\">—</span>");
            }
            else if (tooltipCount == 0)
            {
                builder.AddMarkupContent(178, "<span title=\"No fields set to show on tooltip\" style=\"color:#cc0000; cursor:default; font-size:1rem;\">⚠</span>");
            }
            else
            {
                builder.AddMarkupContent(179, "<span style=\"color:#26b050; cursor:default; font-size:1rem;\">✓</span>");
                builder.OpenElement(180, "span");
                builder.AddAttribute(181, "style", "font-size:0.75rem; color:#888; margin-left:2px;");
                builder.AddContent(182, tooltipCount);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Joins
            builder.OpenElement(185, "td");
            builder.AddAttribute(186, "style", "text-align:center;");
            // Three states: a dash for level 1, a warning when a deeper level has no joins,
            // otherwise a ✓ and a count whose hover text gives the join summary.
            if (!needsJoin)
            {
                builder.AddMarkupContent(187, "<span title=\"Level 1 does not require a join\" style=\"color:#aaa; cursor:default;\">—</span>");
            }
            else if (!joinsConfigured)
            {
                builder.AddMarkupContent(188, "<span title=\"No joins configured\" style=\"color:#cc0000; cursor:default; font-size:1rem;\">⚠</span>");
            }
            else
            {
                builder.OpenElement(189, "span");
                // The summary is set as the title on both spans, so hovering either the ✓ or the
                // count shows it.
                builder.AddAttribute(190, "title", joinSummary);
                builder.AddAttribute(191, "style", "color:#26b050; cursor:default; font-size:1rem;");
                builder.AddContent(192, "✓");
                builder.CloseElement();
                builder.OpenElement(193, "span");
                builder.AddAttribute(194, "style", "font-size:0.75rem; color:#888; margin-left:2px; cursor:help;");
                builder.AddAttribute(195, "title", joinSummary);
                builder.AddContent(196, joins.Count);
                builder.AddContent(197, " join");
                // Makes the count read "1 join" for one, and "0 joins" or "3 joins" for any other
                // count.
                builder.AddContent(198, joins.Count != 1 ? "s" : "");
                builder.CloseElement();
            }
            builder.CloseElement();

            // Side structures
            builder.OpenElement(200, "td");
            builder.AddAttribute(201, "style", "text-align:center;");
            // A ✓ for a side structure with fields, an orange warning for one without fields, and
            // a dash when neither set has the level.
            if (sideStructureLevels.Contains(level.LevelKey))
            {
                builder.AddMarkupContent(202, "<span style=\"color:#26b050; cursor:default; font-size:1rem;\">✓</span>");
            }
            else if (incompleteSideStructureLevels.Contains(level.LevelKey))
            {
                builder.AddMarkupContent(203, "<span style=\"color:#e6820a; cursor:default; font-size:1rem;\" title=\"Side structure exists but has no fields configured — nothing will display.\">⚠</span>");
            }
            else
            {
                builder.AddMarkupContent(204, "<span style=\"color:#aaa;\">—</span>");
            }
            builder.CloseElement();

            // Actions
            builder.OpenElement(210, "td");
            builder.AddAttribute(211, "style", "white-space:nowrap;");
            // Edit opens the modal and Delete opens the dialog. Fields, Joins and Side Structures
            // leave this page for the level's own sub-page.
            builder.OpenElement(212, "button");
            builder.AddAttribute(213, "class", "admin-btn-small");
            builder.AddAttribute(214, "data-tooltip", TooltipTextSvc.Get("TL_EditLevel"));
            builder.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditLevel(level)));
            builder.AddContent(216, "Edit");
            builder.CloseElement();
            builder.AddContent(217, " ");
            builder.OpenElement(218, "button");
            builder.AddAttribute(219, "class", "admin-btn-small");
            builder.AddAttribute(220, "data-tooltip", TooltipTextSvc.Get("TL_ConfigureFields"));
            builder.AddAttribute(221, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfigureFields(level)));
            builder.AddContent(222, "Fields");
            builder.CloseElement();
            builder.AddContent(223, " ");
            builder.OpenElement(224, "button");
            builder.AddAttribute(225, "class", "admin-btn-small");
            builder.AddAttribute(226, "data-tooltip", TooltipTextSvc.Get("TL_ConfigureJoins"));
            builder.AddAttribute(227, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfigureRelationships(level)));
            builder.AddContent(228, "Joins");
            builder.CloseElement();
            builder.AddContent(229, " ");
            builder.OpenElement(230, "button");
            builder.AddAttribute(231, "class", "admin-btn-small");
            builder.AddAttribute(232, "data-tooltip", TooltipTextSvc.Get("TL_ConfigureSideStructures"));
            builder.AddAttribute(233, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfigureSideStructures(level)));
            builder.AddContent(234, "Side Structures");
            builder.CloseElement();
            builder.AddContent(235, " ");
            builder.OpenElement(236, "button");
            builder.AddAttribute(237, "class", "admin-btn-small admin-btn-danger");
            builder.AddAttribute(238, "data-tooltip", TooltipTextSvc.Get("TL_DeleteLevel"));
            builder.AddAttribute(239, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteLevel(level)));
            builder.AddContent(240, "Delete");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The add/edit modal, bound to editingLevel. Its table list depends on
    /// selectedLevelDataSourceKey and its key section on what DetectPrimaryKey found.
    /// </summary>
    private void RenderLevelForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(300, "div");
        builder.AddAttribute(301, "class", "admin-modal-backdrop");
        builder.OpenElement(302, "div");
        builder.AddAttribute(303, "class", "admin-modal");
        builder.OpenElement(304, "h3");
        // LevelKey is 0 only on the object AddNew builds.
        builder.AddContent(305, editingLevel.LevelKey == 0 ? "Add Level" : "Edit Level");
        builder.CloseElement();

        if (!string.IsNullOrEmpty(formError))
        {
            builder.OpenElement(306, "div");
            builder.AddAttribute(307, "class", "login-error");
            builder.AddContent(308, formError);
            builder.CloseElement();
        }

        builder.OpenElement(310, "div");
        builder.AddAttribute(311, "class", "login-field");
        builder.AddMarkupContent(312, "<label>Display Name</label>");
        builder.OpenElement(313, "input");
        builder.AddAttribute(314, "type", "text");
        builder.AddAttribute(315, "placeholder", "e.g. Projects");
        // FormatValue, CreateBinder and SetUpdatesAttributeName together act like @bind: the value
        // goes out to the input, and the change event writes it back into editingLevel.
        builder.AddAttribute(316, "value", BindConverter.FormatValue(editingLevel.DisplayName));
        builder.AddAttribute(317, "onchange", EventCallback.Factory.CreateBinder(this, value => editingLevel.DisplayName = value, editingLevel.DisplayName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Read once into a local, since the property builds a new list on each read.
        var pickable = PickableDataSources;
        // The selector appears only with two or more choices. With one or none,
        // selectedLevelDataSourceKey keeps the value AddNew or EditLevel gave it.
        if (pickable.Count > 1)
        {
            builder.OpenElement(320, "div");
            builder.AddAttribute(321, "class", "login-field");
            builder.AddMarkupContent(322, "<label>Data Source <span class=\"field-hint\">(which database this level's table lives on)</span></label>");
            builder.OpenElement(323, "select");
            // A plain change handler rather than a binder, because a source switch must also clear
            // the table and key and reload the table list.
            builder.AddAttribute(324, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnLevelDataSourceChanged));
            foreach (var source in pickable.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
            {
                builder.OpenElement(325, "option");
                builder.AddAttribute(326, "value", source.DataSourceKey);
                // Marks the option matching the form's current connection, so an edit opens with
                // the level's override or the template's own source selected.
                builder.AddAttribute(327, "selected", source.DataSourceKey == selectedLevelDataSourceKey);
                builder.AddContent(328, source.Name);
                // Adds a suffix to the template's own connection, so picking it, which SaveLevel
                // stores as null, is easy to tell apart.
                builder.AddContent(329, source.DataSourceKey == dataSourceKey ? " (this template's own source)" : "");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(330, "div");
        builder.AddAttribute(331, "class", "login-field");
        builder.AddMarkupContent(332, "<label>Table <span class=\"field-hint\">(select from database)</span></label>");
        if (isLoadingTables)
        {
            builder.AddMarkupContent(333, "<p style=\"font-size:0.85rem; color:#888;\">Loading tables...</p>");
        }
        else if (availableTables.Count == 0)
        {
            // This message also appears when the selected connection returns no tables at all.
            builder.AddMarkupContent(334, "<p style=\"font-size:0.85rem; color:#cc0000;\">Could not load tables — check data source connection.</p>");
        }
        else
        {
            builder.OpenElement(335, "input");
            builder.AddAttribute(336, "type", "text");
            builder.AddAttribute(337, "placeholder", "Search tables...");
            builder.AddAttribute(338, "style", "margin-bottom:0.4rem;");
            builder.AddAttribute(339, "value", BindConverter.FormatValue(tableSearchText));
            // Bound on input, not change, so the grouped list filters as the user types; a null
            // value becomes an empty string.
            builder.AddAttribute(340, "oninput", EventCallback.Factory.CreateBinder(this, value => tableSearchText = value ?? string.Empty, tableSearchText));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(341, "div");
            builder.AddAttribute(342, "style", "display:flex; gap:1rem; margin-bottom:0.4rem; font-size:0.82rem;");
            builder.OpenElement(343, "label");
            builder.AddAttribute(344, "style", "font-weight:normal;");
            builder.OpenElement(345, "input");
            builder.AddAttribute(346, "type", "checkbox");
            builder.AddAttribute(347, "style", "margin-right:0.3rem;");
            builder.AddAttribute(348, "checked", BindConverter.FormatValue(showHistoryTables));
            builder.AddAttribute(349, "onchange", EventCallback.Factory.CreateBinder(this, value => showHistoryTables = value, showHistoryTables));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(350, "Show history tables");
            builder.CloseElement();
            builder.CloseElement();

            // Built in the same "schema.table" form as the option values. A new level gives
            // "dbo.", which matches no option, so nothing starts out selected.
            var selectedTable = editingLevel.SchemaName + "." + editingLevel.TableName;
            var groups = FilteredTableGroups;
            builder.OpenElement(351, "select");
            builder.AddAttribute(352, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTableSelected));
            // size="8" renders a scrolling list box rather than a drop-down; choosing a row fires
            // OnTableSelected.
            builder.AddAttribute(353, "size", "8");
            builder.AddAttribute(354, "style", "width:100%;");
            // A single group renders flat options; two or more groups wrap each one in an optgroup
            // labelled with the group's Label.
            if (groups.Count == 1)
            {
                foreach (var table in groups[0].Tables)
                {
                    builder.OpenElement(355, "option");
                    builder.AddAttribute(356, "value", table);
                    builder.AddAttribute(357, "selected", table == selectedTable);
                    builder.AddContent(358, table);
                    builder.CloseElement();
                }
            }
            else
            {
                foreach (var group in groups)
                {
                    builder.OpenElement(359, "optgroup");
                    builder.AddAttribute(360, "label", group.Label);
                    foreach (var table in group.Tables)
                    {
                        builder.OpenElement(361, "option");
                        builder.AddAttribute(362, "value", table);
                        builder.AddAttribute(363, "selected", table == selectedTable);
                        builder.AddContent(364, table);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // The key section appears only once a table is set, whether chosen now or carried over
        // from an edited level.
        if (!string.IsNullOrEmpty(editingLevel.TableName))
        {
            builder.OpenElement(370, "div");
            builder.AddAttribute(371, "class", "login-field");
            // Checked in order: detection running, no key found (manual picker), key found
            // (read-only display).
            if (isDetectingPrimaryKey)
            {
                builder.AddMarkupContent(372, "<p style=\"font-size:0.85rem; color:#888;\">Detecting primary key...</p>");
            }
            else if (pkNotDetected)
            {
                builder.AddMarkupContent(373, "<p style=\"font-size:0.85rem; color:#cc0000; margin-bottom:6px;\">⚠ No primary key detected — this may be a view or a table without a defined PK constraint. Select the key field manually.</p>");
                builder.AddMarkupContent(374, "<label>Primary Key Field</label>");
                builder.OpenElement(375, "select");
                // The manual picker binds straight to editingLevel.PrimaryKeyField. Its first
                // option has an empty value, so leaving it as is makes SaveLevel ask for a key.
                builder.AddAttribute(376, "value", BindConverter.FormatValue(editingLevel.PrimaryKeyField));
                builder.AddAttribute(377, "onchange", EventCallback.Factory.CreateBinder(this, value => editingLevel.PrimaryKeyField = value, editingLevel.PrimaryKeyField));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(378, "option");
                builder.AddAttribute(379, "value");
                builder.AddContent(380, "-- Select a field --");
                builder.CloseElement();
                // Options come from availableColumns, which DetectPrimaryKey fills only when no
                // key was found.
                foreach (var column in availableColumns)
                {
                    builder.OpenElement(381, "option");
                    builder.AddAttribute(382, "value", column.ColumnName);
                    builder.AddContent(383, column.ColumnName);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                // A detected key is shown as text only; the form has no control for changing it.
                builder.OpenElement(384, "p");
                builder.AddAttribute(385, "style", "font-size:0.85rem; color:#555;");
                builder.AddContent(386, "Primary key: ");
                builder.OpenElement(387, "strong");
                builder.AddContent(388, editingLevel.PrimaryKeyField);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(390, "div");
        builder.AddAttribute(391, "class", "login-field");
        builder.AddMarkupContent(392, "<label>Default Field Display Style <span class=\"field-hint\">(can be overridden per field)</span></label>");
        builder.OpenElement(393, "select");
        // AddNew sets this to "twocol". The three option values are the only choices the form
        // offers.
        builder.AddAttribute(394, "value", BindConverter.FormatValue(editingLevel.DefaultFieldDisplayStyle));
        builder.AddAttribute(395, "onchange", EventCallback.Factory.CreateBinder(this, value => editingLevel.DefaultFieldDisplayStyle = value, editingLevel.DefaultFieldDisplayStyle));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(396, "option");
        builder.AddAttribute(397, "value", "inline");
        builder.AddContent(398, "Inline — label and value on one line");
        builder.CloseElement();
        builder.OpenElement(399, "option");
        builder.AddAttribute(400, "value", "twocol");
        builder.AddContent(401, "Two column — values aligned to a consistent column");
        builder.CloseElement();
        builder.OpenElement(402, "option");
        builder.AddAttribute(403, "value", "stacked");
        builder.AddContent(404, "Stacked — label above, value below");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(410, "div");
        builder.AddAttribute(411, "class", "admin-modal-actions");
        builder.OpenElement(412, "button");
        builder.AddAttribute(413, "class", "admin-btn");
        // SaveLevel validates, saves and closes the modal only on success; on failure it keeps the
        // modal open with formError.
        builder.AddAttribute(414, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveLevel));
        builder.AddAttribute(415, "disabled", isSaving);
        builder.AddContent(416, isSaving ? "Saving..." : "Save");
        builder.CloseElement();
        builder.AddContent(417, " ");
        builder.OpenElement(418, "button");
        builder.AddAttribute(419, "class", "admin-btn-secondary");
        // Only hides the modal and clears the error. editingLevel stays as it was until the next
        // AddNew or EditLevel replaces it.
        builder.AddAttribute(420, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelForm));
        builder.AddContent(421, "Cancel");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Delete confirmation for deletingLevel, with its read-only error shown inside the dialog.
    /// </summary>
    private void RenderDeleteConfirm(RenderTreeBuilder builder)
    {
        builder.OpenElement(500, "div");
        builder.AddAttribute(501, "class", "admin-modal-backdrop");
        builder.OpenElement(502, "div");
        builder.AddAttribute(503, "class", "admin-modal");
        builder.AddMarkupContent(504, "<h3>Confirm Delete</h3>");
        builder.OpenElement(505, "p");
        builder.AddContent(506, "Are you sure you want to delete the ");
        builder.OpenElement(507, "strong");
        // Null-conditional, so an unset deletingLevel renders an empty name instead of throwing.
        builder.AddContent(508, deletingLevel?.DisplayName);
        builder.CloseElement();
        builder.AddContent(509, " level?");
        builder.CloseElement();
        builder.AddMarkupContent(510, "<p class=\"admin-warning\">This will also delete all fields and relationships for this level.</p>");

        if (!string.IsNullOrEmpty(deleteError))
        {
            builder.OpenElement(511, "div");
            builder.AddAttribute(512, "class", "login-error");
            builder.AddContent(513, deleteError);
            builder.CloseElement();
        }

        builder.OpenElement(514, "div");
        builder.AddAttribute(515, "class", "admin-modal-actions");
        builder.OpenElement(516, "button");
        builder.AddAttribute(517, "class", "admin-btn admin-btn-danger");
        // ConfirmDelete keeps the dialog open with an error in read-only mode; otherwise it
        // deletes, reloads and closes.
        builder.AddAttribute(518, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
        builder.AddContent(519, "Delete");
        builder.CloseElement();
        builder.AddContent(520, " ");
        builder.OpenElement(521, "button");
        builder.AddAttribute(522, "class", "admin-btn-secondary");
        // Cancel only hides the dialog; deletingLevel is left set.
        builder.AddAttribute(523, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showDeleteConfirm = false));
        builder.AddContent(524, "Cancel");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Loads in sequence: tooltip texts, then the template, connections and datasets, then the
    /// levels and their status. Each step is awaited before the next starts.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await TooltipTextSvc.EnsureLoadedAsync();
        var template = await ConfigService.GetTemplateAsync(TemplateKey);
        // A missing template gives the fallback name and a dataSourceKey of 0, which leaves
        // PickableDataSources empty.
        templateName = template?.Name ?? "Unknown Template";
        dataSourceKey = template?.DataSourceKey ?? 0;
        allDataSources = await ConfigService.GetDataSourcesAsync();
        var datasets = await ConfigService.GetAllDatasetsAsync();
        // Throws if two datasets have codes that differ only in case, because the dictionary
        // ignores case.
        datasetNameLookup = datasets.ToDictionary(d => d.DatasetCode, d => d.Name, StringComparer.OrdinalIgnoreCase);
        // Connections registered by a dataset.
        workbookDataSourceKeys = datasets.Where(d => d.DataSourceKey.HasValue).Select(d => d.DataSourceKey!.Value).ToHashSet();
        // Must run before LoadLevelStatus, which walks this list.
        levels = await ConfigService.GetTemplateLevelsAsync(TemplateKey);
        await LoadLevelStatus();
        // Cleared only after the status maps are filled, so the grid never shows with its
        // indicators missing.
        isLoading = false;
    }

    /// <summary>
    /// Refreshes the field lists, field counts, joins and side structure
    /// status for every level, used by the grid's indicator columns. Called
    /// on initial load and after any save/delete.
    /// </summary>
    private async Task LoadLevelStatus()
    {
        // New dictionaries instead of cleared ones, so entries for deleted levels disappear and
        // the render never sees a half-emptied shared map.
        levelFieldCounts = new Dictionary<int, int>();
        levelFields = new Dictionary<int, List<VisualNavigator.ConfigModels.ConfigTemplateLevelField>>();
        levelJoins = new Dictionary<int, List<VisualNavigator.ConfigModels.ConfigTemplateLevelRelationship>>();
        // Two awaited calls per level, run one after another: five levels make ten calls before
        // the single side-structure call.
        foreach (var level in levels)
        {
            var fields = await ConfigService.GetLevelFieldsAsync(level.LevelKey);
            levelFieldCounts[level.LevelKey] = fields.Count;
            levelFields[level.LevelKey] = fields;
            var joins = await ConfigService.GetLevelRelationshipsAsync(level.LevelKey);
            levelJoins[level.LevelKey] = joins;
        }
        // Side structure status for all levels in one call.
        (sideStructureLevels, incompleteSideStructureLevels) =
            await ConfigService.SplitSideStructureLevelsByFieldsAsync(levels.Select(l => l.LevelKey));
    }

    /// <summary>The fields that will show on this level's tile, shown as the ✓ indicator's hover text.</summary>
    private string GetFieldTooltip(int levelKey)
    {
        // A level that isn't loaded gets an empty title, so no hover text appears.
        if (!levelFields.TryGetValue(levelKey, out var fs))
        {
            return string.Empty;
        }

        // Example: tile fields "Name" (FieldOrder 2) and "Code" (FieldOrder 1) give "Tile: Code,
        // Name".
        var tile = fs.Where(f => f.ShowOnTile).OrderBy(f => f.FieldOrder).ToList();
        return tile.Any() ? "Tile: " + string.Join(", ", tile.Select(f => f.DisplayName)) : "No fields set to show on tile";
    }

    private async Task AddNew()
    {
        // A new level goes after the deepest one: orders 1, 2 and 4 give 5, and an empty template
        // gives 1. The schema starts as "dbo" and the display style as "twocol".
        editingLevel = new VisualNavigator.ConfigModels.ConfigTemplateLevel
        {
            TemplateKey = TemplateKey,
            SchemaName = "dbo",
            LevelOrder = levels.Any() ? levels.Max(l => l.LevelOrder) + 1 : 1,
            DefaultFieldDisplayStyle = "twocol"
        };
        // New levels start on the template's own connection, which SaveLevel stores as null unless
        // the user picks another source.
        selectedLevelDataSourceKey = dataSourceKey;
        formError = string.Empty;
        pkNotDetected = false;
        // With no table set yet, LoadTables skips primary key detection.
        await LoadTables();
        showForm = true;
    }

    private async Task EditLevel(VisualNavigator.ConfigModels.ConfigTemplateLevel level)
    {
        // Copied into a new object, so form edits and Cancel leave the grid's row as it was. Only
        // a successful save, followed by the reload, changes what the grid shows.
        editingLevel = new VisualNavigator.ConfigModels.ConfigTemplateLevel
        {
            LevelKey = level.LevelKey,
            TemplateKey = level.TemplateKey,
            LevelOrder = level.LevelOrder,
            DisplayName = level.DisplayName,
            SchemaName = level.SchemaName,
            TableName = level.TableName,
            DefaultFieldDisplayStyle = level.DefaultFieldDisplayStyle,
            PrimaryKeyField = level.PrimaryKeyField,
            DataSourceKey = level.DataSourceKey,
            ShowTitleLabel = level.ShowTitleLabel
        };
        // A level with no override opens on the template's own connection.
        selectedLevelDataSourceKey = level.DataSourceKey ?? dataSourceKey;
        formError = string.Empty;
        pkNotDetected = false;
        // If the level has a table but no key, LoadTables runs detection for it.
        await LoadTables();
        showForm = true;
    }

    private async Task OnLevelDataSourceChanged(ChangeEventArgs e)
    {
        // A value that doesn't parse as an int is ignored, leaving the form as it was.
        if (!int.TryParse(e.Value?.ToString(), out var key)) return;
        selectedLevelDataSourceKey = key;
        // The table, key and column list belong to the old connection, so all three are cleared
        // before the new table list loads.
        editingLevel.TableName = string.Empty;
        editingLevel.PrimaryKeyField = string.Empty;
        pkNotDetected = false;
        availableColumns = new List<ColumnInfo>();
        await LoadTables();
    }

    /// <summary>
    /// Reloads the table list and home dataset for selectedLevelDataSourceKey, then sets the
    /// home-dataset filter and detects a missing key.
    /// </summary>
    private async Task LoadTables()
    {
        isLoadingTables = true;
        // Cleared each time, so a search typed against one connection doesn't hide tables of the
        // next.
        tableSearchText = string.Empty;
        availableTables = await SchemaService.GetTablesAsync(selectedLevelDataSourceKey);
        // The dataset registered on this connection, if any; its code drives the home-dataset
        // filter.
        var home = await ConfigService.GetDatasetByDataSourceKeyAsync(selectedLevelDataSourceKey);
        homeDatasetCode = home?.DatasetCode;
        isLoadingTables = false;
        // Only default the filter on for brand-new levels or existing levels
        // already pointing at this connection's dataset — don't forcibly hide
        // an existing level's current table just because of a source switch.
        onlyHomeDataset = homeDatasetCode != null &&
            (string.IsNullOrEmpty(editingLevel.TableName) ||
             editingLevel.TableName.StartsWith(homeDatasetCode + "_", StringComparison.OrdinalIgnoreCase));

        // Detect the PK when a table is already selected but no PK is set yet.
        if (!string.IsNullOrEmpty(editingLevel.TableName) && string.IsNullOrEmpty(editingLevel.PrimaryKeyField))
        {
            await DetectPrimaryKey();
        }
    }

    /// <summary>
    /// "dbo.Orders" gives schema dbo and table Orders, and "a.b.c" gives schema a and table "b.c".
    /// A value with no dot changes nothing.
    /// </summary>
    private async Task OnTableSelected(ChangeEventArgs e)
    {
        var selected = e.Value?.ToString() ?? string.Empty;
        if (string.IsNullOrEmpty(selected)) return;
        var parts = selected.Split('.', 2);
        if (parts.Length == 2)
        {
            editingLevel.SchemaName = parts[0];
            editingLevel.TableName = parts[1];
            // The key is cleared before detection so a key from the previous table never survives
            // a table change.
            editingLevel.PrimaryKeyField = string.Empty;
            pkNotDetected = false;
            availableColumns = new List<ColumnInfo>();
            await DetectPrimaryKey();
            StateHasChanged();
        }
    }

    /// <summary>
    /// Overwrites PrimaryKeyField with whatever SchemaService reports, even an empty value. Only
    /// when that is empty does it load the columns for the manual picker.
    /// </summary>
    private async Task DetectPrimaryKey()
    {
        if (string.IsNullOrEmpty(editingLevel.TableName)) return;
        // Detection state is reset first, so the "Detecting" message shows while the awaited calls
        // run and a stale column list is never offered.
        isDetectingPrimaryKey = true;
        pkNotDetected = false;
        availableColumns = new List<ColumnInfo>();
        editingLevel.PrimaryKeyField = await SchemaService.GetPrimaryKeyAsync(selectedLevelDataSourceKey, editingLevel.SchemaName, editingLevel.TableName);
        // An empty result, whether null or "", counts as not detected.
        pkNotDetected = string.IsNullOrEmpty(editingLevel.PrimaryKeyField);
        if (pkNotDetected)
        {
            availableColumns = await SchemaService.GetColumnsAsync(selectedLevelDataSourceKey, editingLevel.SchemaName, editingLevel.TableName);
        }
        isDetectingPrimaryKey = false;
    }

    private void ConfigureFields(VisualNavigator.ConfigModels.ConfigTemplateLevel level)
    {
        // Each of these three actions leaves this page for the level's own sub-page under the same
        // template.
        Navigation.NavigateTo($"/admin/templates/{TemplateKey}/levels/{level.LevelKey}/fields");
    }

    private void ConfigureRelationships(VisualNavigator.ConfigModels.ConfigTemplateLevel level)
    {
        Navigation.NavigateTo($"/admin/templates/{TemplateKey}/levels/{level.LevelKey}/joins");
    }

    private void ConfigureSideStructures(VisualNavigator.ConfigModels.ConfigTemplateLevel level)
    {
        Navigation.NavigateTo($"/admin/templates/{TemplateKey}/levels/{level.LevelKey}/sidestructures");
    }

    /// <summary>
    /// Only opens the confirm dialog; nothing is deleted until ConfirmDelete runs.
    /// </summary>
    private void DeleteLevel(VisualNavigator.ConfigModels.ConfigTemplateLevel level)
    {
        deletingLevel = level;
        deleteError = string.Empty;
        showDeleteConfirm = true;
    }

    private async Task ConfirmDelete()
    {
        // The dialog stays open showing the error, so the user sees why nothing was deleted.
        if (AuthState.IsDesignerReadOnly)
        {
            deleteError = "Read-only mode is enabled — changes cannot be saved."; return;
        }
        if (deletingLevel != null)
        {
            // After the delete, both the level list and the status maps are reloaded, because the
            // deleted level's fields and joins leave the indicators too.
            await ConfigService.DeleteTemplateLevelAsync(deletingLevel.LevelKey);
            levels = await ConfigService.GetTemplateLevelsAsync(TemplateKey);
            await LoadLevelStatus();
        }
        // The dialog closes on every path that doesn't return early, including when no level was
        // set.
        showDeleteConfirm = false;
    }

    private async Task SaveLevel()
    {
        // The checks run in order and stop at the first failure, so only one message shows at a
        // time.
        if (AuthState.IsDesignerReadOnly) { formError = "Read-only mode is enabled — changes cannot be saved."; return; }
        if (string.IsNullOrWhiteSpace(editingLevel.DisplayName))
        {
            formError = "Please enter a display name."; return;
        }
        if (string.IsNullOrWhiteSpace(editingLevel.TableName))
        {
            formError = "Please select a table."; return;
        }
        // This covers both a key that was never detected and a manual picker left on its empty
        // option.
        if (string.IsNullOrWhiteSpace(editingLevel.PrimaryKeyField))
        {
            formError = "Please select a primary key field."; return;
        }

        // formError is cleared only after every check passes, so a failed check simply replaces
        // the earlier message.
        isSaving = true;
        formError = string.Empty;
        // Null when the level just points back at the template's own
        // connection, so it keeps following the template instead of
        // pinning an explicit copy of it.
        editingLevel.DataSourceKey = selectedLevelDataSourceKey != dataSourceKey ? selectedLevelDataSourceKey : null;
        // A non-null string is an error from the service; the modal stays open with it and Save is
        // enabled again.
        var error = await ConfigService.SaveTemplateLevelAsync(editingLevel);
        if (error != null)
        {
            formError = error; isSaving = false; return;
        }
        // The fresh list from ConfigService replaces the in-memory one, so a new level appears
        // with its LevelKey and status.
        levels = await ConfigService.GetTemplateLevelsAsync(TemplateKey);
        await LoadLevelStatus();
        isSaving = false;
        showForm = false;
    }

    private void CancelForm()
    {
        // editingLevel is left as it was, since both AddNew and EditLevel build a new one before
        // reopening the form.
        showForm = false;
        formError = string.Empty;
    }

    /// <summary>
    /// Swaps this level with its neighbor (above/below it, by LevelOrder) in
    /// the given direction — this is how a level's hierarchy position/order
    /// is changed.
    /// </summary>
    private async Task MoveLevel(VisualNavigator.ConfigModels.ConfigTemplateLevel level, int direction)
    {
        // The read-only message goes above the grid, because this runs from a grid button rather
        // than the modal.
        if (AuthState.IsDesignerReadOnly) { listMessage = "Read-only mode is enabled — changes cannot be saved."; return; }
        listMessage = string.Empty;
        var ordered = levels.OrderBy(l => l.LevelOrder).ToList();
        // IndexOf compares by reference, so level must be one of the objects in levels, as the
        // grid's buttons pass them.
        var index = ordered.IndexOf(level);
        var otherIndex = index + direction;
        // Moving past either end does nothing, matching the disabled first-row up and last-row
        // down buttons.
        if (otherIndex < 0 || otherIndex >= ordered.Count)
        {
            return;
        }

        var other = ordered[otherIndex];
        (level.LevelOrder, other.LevelOrder) = (other.LevelOrder, level.LevelOrder);
        try
        {
            // The two saves run one after another. The list isn't reloaded; the grid re-sorts the
            // swapped in-memory values.
            await ConfigService.SaveTemplateLevelAsync(level);
            await ConfigService.SaveTemplateLevelAsync(other);
        }
        catch
        {
            // Revert both rows' LevelOrder to their original values rather
            // than leaving both now pointing at the same (or swapped) order.
            (level.LevelOrder, other.LevelOrder) = (other.LevelOrder, level.LevelOrder);
            // Rethrows after restoring the in-memory orders, so the failure still reaches the
            // caller.
            throw;
        }
        // Requests a render so the re-sorted grid shows the new order.
        StateHasChanged();
    }

    private void GoBack()
    {
        // Returns to the template list.
        Navigation.NavigateTo("/admin/templates");
    }
}
