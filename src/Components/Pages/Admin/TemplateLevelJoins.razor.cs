/*
 * Admin page where designers list, add, edit and delete the join conditions that link one template
 * level to its parent level. OnInitializedAsync fills the level names, table names, data source
 * key and relationship list, and BuildRenderTree draws everything from those fields. Adding or
 * editing first loads both tables' columns through SchemaService. When adding, columns whose name
 * and type match case-insensitively become suggestions: one match pre-fills the manual form, and
 * several matches open a checkbox panel for saving in bulk. Every write goes through ConfigService
 * and then reloads the relationship list, and read-only Designer mode stops writes inside the
 * handlers.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages.Admin
{
    /// <summary>
    /// Besides this policy, BuildRenderTree checks login and designer access again through
    /// AppAuthStateProvider, and renders an access-denied box in place of the page when either is
    /// missing.
    /// </summary>
    [Authorize(Policy = "DesignerAccess")]
    [Route("/admin/templates/{TemplateKey:int}/levels/{LevelKey:int}/joins")]
    public class TemplateLevelJoins : ComponentBase
    {
        /// <summary>
        /// Route value used to look up the template's levels and data source, and to build the Back
        /// link.
        /// </summary>
        [Parameter] public int TemplateKey { get; set; }
        /// <summary>
        /// Route value naming the child level being edited; it loads the level and its
        /// relationships and is stamped on every new relationship.
        /// </summary>
        [Parameter] public int LevelKey { get; set; }

        [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private ConfigService ConfigService { get; set; } = default!;
        [Inject] private SchemaService SchemaService { get; set; } = default!;
        [Inject] private TooltipTextService TooltipTextSvc { get; set; } = default!;

        /// <summary>
        /// Builds a small info marker for a table header from the tooltip key, and renders nothing
        /// when the tooltip text is null or empty. The sequence numbers 0 to 3 belong to the
        /// fragment's own builder, so they do not clash with the page's numbers.
        /// </summary>
        private RenderFragment InfoIcon(string key) => builder =>
        {
            var tip = TooltipTextSvc.Get(key);
            if (string.IsNullOrEmpty(tip)) return;
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "admin-th-info");
            builder.AddAttribute(2, "data-info", tip);
            builder.AddContent(3, "\u24d8");
            builder.CloseElement();
        };

        /// <summary>
        /// Starts true so renders before OnInitializedAsync finishes show the loading text and not
        /// the empty-list message.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// True only while LoadColumns runs; it hides the field pickers, disables Save and shows
        /// the detecting message in the form.
        /// </summary>
        private bool isLoadingColumns;
        private bool showForm;
        private bool showDeleteConfirm;
        private bool isSaving;
        /// <summary>
        /// Forces the manual form even when several suggestions exist; AddNew, CancelForm and
        /// SaveBulkSuggestions reset it to false.
        /// </summary>
        private bool showManualForm;

        /// <summary>
        /// Holds the saved joins for this level; it is replaced by a fresh load after every save or
        /// delete and never edited in place.
        /// </summary>
        private List<ConfigTemplateLevelRelationship> relationships = new();
        private List<ColumnInfo> parentColumns = new();
        private List<ColumnInfo> childColumns = new();
        /// <summary>
        /// Suggestions for the current Add session; cleared at the start of AddNew and
        /// EditRelationship so an earlier session's matches never show.
        /// </summary>
        private List<AutoSuggestMatch> autoSuggestMatches = new();
        /// <summary>
        /// Working copy bound to the form; a RelationshipKey of 0 marks a new join, which switches
        /// the title to Add Join and allows the suggestion UI.
        /// </summary>
        private ConfigTemplateLevelRelationship editingRelationship = new();
        /// <summary>
        /// Row picked for deletion; it stays set after Cancel and is overwritten by the next Delete
        /// click.
        /// </summary>
        private ConfigTemplateLevelRelationship? deletingRelationship;
        private string levelName = "";
        private string parentLevelName = "";
        private string formError = "";
        private string deleteError = "";

        // DataSource and table info for loading columns
        private int dataSourceKey;
        /// <summary>
        /// Schema names fall back to "dbo" when the level or its parent is not found.
        /// </summary>
        private string childSchemaName = "";
        private string childTableName = "";
        private string parentSchemaName = "";
        /// <summary>
        /// Stays empty when the level has no parent level; LoadColumns then skips the parent lookup
        /// and the no-match hint is suppressed.
        /// </summary>
        private string parentTableName = "";

        /// <summary>
        /// Builds the page by hand with RenderTreeBuilder. The helpers use separate ascending
        /// ranges of sequence numbers (3–11, 12–14, 15–35, 36–37, 38–76 and on), so each call site
        /// keeps a distinct, stable number for diffing. Any new element needs a number that fits
        /// this scheme.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Level Joins")));
            builder.CloseComponent();

            // Only the page title is rendered for users who are not logged in or lack designer
            // access.
            if (!AuthState.IsLoggedIn || !AuthState.HasDesignerAccess)
            {
                RenderAccessDenied(builder);
                return;
            }

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "admin-container");
            // Only a banner; the save and delete handlers are what actually block changes in
            // read-only mode.
            if (AuthState.IsDesignerReadOnly)
            {
                builder.AddMarkupContent(14, "<div class=\"admin-readonly-banner\">View only — read-only Designer mode is enabled. Changes cannot be saved.</div>");
            }
            RenderHeader(builder);

            // Exactly one of the loading text, the empty message or the table is shown, in that
            // order of priority.
            if (isLoading)
                builder.AddMarkupContent(36, "<p>Loading...</p>");
            else if (relationships.Count == 0)
                builder.AddMarkupContent(37, "<p class=\"admin-empty\">No join conditions configured yet. Click Add Join to get started.</p>");
            else
                RenderTable(builder);

            // Both dialogs are drawn inside the container after the list, each controlled by its
            // own flag.
            if (showForm) RenderForm(builder);
            if (showDeleteConfirm) RenderDeleteConfirm(builder);
            builder.CloseElement();
        }

        private void RenderAccessDenied(RenderTreeBuilder builder)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "login-container");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "login-box");
            builder.AddMarkupContent(7, "<h2>Access Denied</h2>\n");
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "class", "login-btn");
            // The button only navigates to the login route; it does not change any state here.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/login")));
            builder.AddContent(11, "Go to Login");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "admin-page-header");
            builder.OpenElement(17, "div");
            builder.OpenElement(18, "h2");
            // Empty on the first render, then the level's display name or "Unknown Level" once
            // loading ends.
            builder.AddContent(19, levelName);
            builder.AddMarkupContent(20, " — Join Conditions");
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n");
            builder.AddMarkupContent(22, "<p class=\"admin-welcome\">Define how this level joins to its parent</p>");
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n");
            builder.OpenElement(24, "div");
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "class", "admin-btn");
            builder.AddAttribute(27, "data-tooltip", TooltipTextSvc.Get("TLJ_AddJoin"));
            // AddNew is async; the event callback awaits it and re-renders, so the form shows the
            // detecting state and then the results.
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNew));
            builder.AddContent(29, "+ Add Join");
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n");
            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "class", "admin-btn-secondary");
            builder.AddAttribute(33, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddMarkupContent(35, "← Back");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderTable(RenderTreeBuilder builder)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "admin-table");
            builder.OpenElement(40, "table");
            builder.OpenElement(41, "thead");
            builder.OpenElement(42, "tr");
            builder.AddMarkupContent(43, "<th>Order</th>\n");
            builder.OpenElement(44, "th");
            builder.AddContent(45, "Parent Field ");
            builder.AddContent(46, InfoIcon("TJ_InfoParentField"));
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n");
            builder.OpenElement(48, "th");
            builder.AddContent(49, "Child Field ");
            builder.AddContent(50, InfoIcon("TJ_InfoChildField"));
            builder.CloseElement();
            builder.AddMarkupContent(51, "\n");
            builder.AddMarkupContent(52, "<th>Actions</th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n");
            builder.OpenElement(54, "tbody");
            // Rows are sorted by JoinOrder only for display; the relationships list keeps the
            // order the service returned.
            foreach (var rel in relationships.OrderBy(r => r.JoinOrder))
            {
                builder.OpenElement(55, "tr");
                builder.OpenElement(56, "td");
                builder.AddContent(57, rel.JoinOrder);
                builder.CloseElement();
                builder.AddMarkupContent(58, "\n");
                builder.OpenElement(59, "td");
                builder.AddContent(60, rel.ParentFieldExpression);
                builder.CloseElement();
                builder.AddMarkupContent(61, "\n");
                builder.OpenElement(62, "td");
                builder.AddContent(63, rel.ChildFieldExpression);
                builder.CloseElement();
                builder.AddMarkupContent(64, "\n");
                builder.OpenElement(65, "td");
                builder.OpenElement(66, "button");
                builder.AddAttribute(67, "class", "admin-btn-small");
                builder.AddAttribute(68, "data-tooltip", TooltipTextSvc.Get("TJ_EditJoin"));
                // Each foreach iteration has its own rel variable, so every Edit and Delete button
                // acts on its own row.
                builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditRelationship(rel)));
                builder.AddContent(70, "Edit");
                builder.CloseElement();
                builder.AddMarkupContent(71, "\n");
                builder.OpenElement(72, "button");
                builder.AddAttribute(73, "class", "admin-btn-small admin-btn-danger");
                builder.AddAttribute(74, "data-tooltip", TooltipTextSvc.Get("TJ_DeleteJoin"));
                builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteRelationship(rel)));
                builder.AddContent(76, "Delete");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Modal for adding or editing one join. Its body is the detecting message while columns
        /// load; the checkbox panel when the join is new, more than one match was found and manual
        /// mode is off; and the manual form otherwise. For example, Add with 3 matches shows the
        /// panel, while Edit always reaches the manual form because its key is not 0.
        /// </summary>
        private void RenderForm(RenderTreeBuilder builder)
        {
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "admin-modal-backdrop");
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "admin-modal");
            builder.OpenElement(81, "h3");
            // RelationshipKey 0 marks a join that has not been saved yet.
            builder.AddContent(82, editingRelationship.RelationshipKey == 0 ? "Add Join" : "Edit Join");
            builder.CloseElement();
            if (!string.IsNullOrEmpty(formError))
            {
                builder.OpenElement(83, "div");
                builder.AddAttribute(84, "class", "login-error");
                builder.AddContent(85, formError);
                builder.CloseElement();
            }

            // This choice is made on every render, so clicking "Configure manually instead" or
            // finishing the column load swaps the body without reopening the modal.
            if (isLoadingColumns)
                builder.AddMarkupContent(86, "<p style=\"font-size:0.85rem; color:#888; margin-bottom:0.75rem;\">Detecting columns...</p>");
            else if (editingRelationship.RelationshipKey == 0 && autoSuggestMatches.Count > 1 && !showManualForm)
                RenderSuggestionPanel(builder);
            else
                RenderManualForm(builder);

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Lists every detected match as a pre-checked row, plus an Add button that saves only the
        /// ticked ones and a link to switch to manual entry.
        /// </summary>
        private void RenderSuggestionPanel(RenderTreeBuilder builder)
        {
            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "join-suggestion-panel");
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "join-suggestion-title");
            builder.AddMarkupContent(91, "⚡ ");
            builder.AddContent(92, autoSuggestMatches.Count);
            builder.AddMarkupContent(93, " matching columns detected — select the joins to add");
            builder.CloseElement();
            foreach (var match in autoSuggestMatches)
            {
                builder.OpenElement(94, "label");
                builder.AddAttribute(95, "class", "join-suggestion-check-row");
                builder.OpenElement(96, "input");
                builder.AddAttribute(97, "type", "checkbox");
                // Two-way binding done by hand: the current Selected value is written to checked,
                // and the change event writes the new value back into that match object.
                builder.AddAttribute(98, "checked", BindConverter.FormatValue(match.Selected));
                builder.AddAttribute(99, "onchange", EventCallback.Factory.CreateBinder(this, value => match.Selected = value, match.Selected));
                // Tells the renderer that the browser updates "checked" itself, so diffing does
                // not fight the user's click.
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(100, "\n");
                builder.OpenElement(101, "span");
                builder.AddAttribute(102, "class", "join-suggestion-fields");
                builder.AddContent(103, match.ParentField);
                builder.AddMarkupContent(104, " → ");
                builder.AddContent(105, match.ChildField);
                builder.CloseElement();
                builder.AddMarkupContent(106, "\n");
                builder.OpenElement(107, "span");
                builder.AddAttribute(108, "class", "join-type-hint");
                builder.AddContent(109, match.DataType);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            if (!string.IsNullOrEmpty(formError))
            {
                builder.OpenElement(110, "div");
                builder.AddAttribute(111, "class", "login-error");
                builder.AddContent(112, formError);
                builder.CloseElement();
            }

            // Counts ticked rows for the button label, e.g. 1 gives "Add 1 Join" and 2 gives "Add
            // 2 Joins".
            var selectedCount = autoSuggestMatches.Count(m => m.Selected);
            builder.OpenElement(113, "div");
            builder.AddAttribute(114, "class", "admin-modal-actions");
            builder.OpenElement(115, "button");
            builder.AddAttribute(116, "class", "admin-btn");
            builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveBulkSuggestions));
            // Disabled when nothing is ticked or a save is running, which stops a double submit of
            // the same batch.
            builder.AddAttribute(118, "disabled", !autoSuggestMatches.Any(m => m.Selected) || isSaving);
            builder.AddContent(119, isSaving ? "Saving..." : $"Add {selectedCount} Join{(selectedCount != 1 ? "s" : "")}");
            builder.CloseElement();
            builder.AddMarkupContent(120, "\n");
            builder.OpenElement(121, "button");
            builder.AddAttribute(122, "class", "admin-btn-secondary");
            builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelForm));
            builder.AddContent(124, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(125, "\n");
            builder.OpenElement(126, "div");
            builder.AddAttribute(127, "style", "text-align:right; margin-top:0.5rem;");
            builder.OpenElement(128, "button");
            builder.AddAttribute(129, "class", "join-manual-link");
            // Only flips the flag. The manual form then opens with empty fields, because AddNew
            // pre-fills only when there is exactly one match.
            builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showManualForm = true; }));
            builder.AddContent(131, "Configure manually instead");
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Field editor for a single join. A banner sits on top for new joins, followed by a parent
        /// picker, a child picker, the join order and the Save and Cancel buttons.
        /// </summary>
        private void RenderManualForm(RenderTreeBuilder builder)
        {
            // Suggestion banners only apply to new joins once column detection has finished.
            if (editingRelationship.RelationshipKey == 0 && !isLoadingColumns)
            {
                // Exactly one match means AddNew has already copied its two fields into
                // editingRelationship, which is what the banner reports.
                if (autoSuggestMatches.Count == 1)
                {
                    var match = autoSuggestMatches[0];
                    builder.OpenElement(132, "div");
                    builder.AddAttribute(133, "class", "join-suggestion-banner");
                    builder.OpenElement(134, "span");
                    builder.AddMarkupContent(135, "⚡ Auto-detected: ");
                    builder.OpenElement(136, "strong");
                    builder.AddContent(137, match.ParentField);
                    builder.CloseElement();
                    builder.AddMarkupContent(138, " → ");
                    builder.OpenElement(139, "strong");
                    builder.AddContent(140, match.ChildField);
                    builder.CloseElement();
                    builder.AddContent(141, " ");
                    builder.OpenElement(142, "span");
                    builder.AddAttribute(143, "class", "join-type-hint");
                    builder.AddContent(144, "(");
                    builder.AddContent(145, match.DataType);
                    builder.AddContent(146, ")");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(147, "\n");
                    builder.AddMarkupContent(148, "<span style=\"font-size:0.75rem; color:#26b050; margin-left:0.5rem;\">Fields pre-filled below</span>");
                    builder.CloseElement();
                }
                else if (autoSuggestMatches.Count == 0 && !string.IsNullOrEmpty(parentTableName))
                {
                    builder.AddMarkupContent(149, "<div class=\"join-hint\"><p>No columns with matching name and type found — select manually below.</p></div>");
                }
            }

            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "login-field");
            builder.OpenElement(152, "label");
            builder.AddContent(153, "Parent Field ");
            builder.OpenElement(154, "span");
            builder.AddAttribute(155, "class", "field-hint");
            builder.AddContent(156, "(");
            builder.AddContent(157, parentLevelName);
            builder.AddContent(158, ")");
            builder.CloseElement();
            builder.CloseElement();
            // The pickers and expression boxes are left out while columns load, so the user cannot
            // choose from stale lists.
            if (!isLoadingColumns)
            {
                builder.OpenElement(159, "select");
                // The select writes straight into ParentFieldExpression, and the text box below is
                // bound to the same property. Picking a column therefore fills the box, and typing
                // an expression replaces the pick.
                builder.AddAttribute(160, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnParentFieldSelected));
                builder.OpenElement(161, "option");
                // Choosing the empty placeholder sets the expression to "", which SaveRelationship
                // then rejects.
                builder.AddAttribute(162, "value");
                builder.AddContent(163, "-- Select a field --");
                builder.CloseElement();
                foreach (var column in parentColumns)
                {
                    builder.OpenElement(164, "option");
                    builder.AddAttribute(165, "value", column.ColumnName);
                    // The selected option is found by exact, case-sensitive comparison; a typed
                    // expression that matches no column leaves the placeholder selected.
                    builder.AddAttribute(166, "selected", column.ColumnName == editingRelationship.ParentFieldExpression);
                    builder.AddContent(167, column.ColumnName);
                    builder.AddContent(168, " (");
                    builder.AddContent(169, column.DataType);
                    builder.AddMarkupContent(170, ")\n");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(171, "\n");
                builder.OpenElement(172, "input");
                builder.AddAttribute(173, "type", "text");
                builder.AddAttribute(174, "placeholder", "or type an expression");
                builder.AddAttribute(175, "style", "margin-top:0.4rem;");
                // The value is committed on change (blur or Enter), not on each keystroke.
                builder.AddAttribute(176, "value", BindConverter.FormatValue(editingRelationship.ParentFieldExpression));
                builder.AddAttribute(177, "onchange", EventCallback.Factory.CreateBinder(this, value => editingRelationship.ParentFieldExpression = value, editingRelationship.ParentFieldExpression));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(178, "div");
            builder.AddAttribute(179, "class", "login-field");
            builder.OpenElement(180, "label");
            builder.AddContent(181, "Child Field ");
            builder.OpenElement(182, "span");
            builder.AddAttribute(183, "class", "field-hint");
            builder.AddContent(184, "(");
            builder.AddContent(185, levelName);
            builder.AddContent(186, ")");
            builder.CloseElement();
            builder.CloseElement();
            if (!isLoadingColumns)
            {
                builder.OpenElement(187, "select");
                builder.AddAttribute(188, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChildFieldSelected));
                builder.OpenElement(189, "option");
                builder.AddAttribute(190, "value");
                builder.AddContent(191, "-- Select a field --");
                builder.CloseElement();
                foreach (var column in childColumns)
                {
                    builder.OpenElement(192, "option");
                    builder.AddAttribute(193, "value", column.ColumnName);
                    builder.AddAttribute(194, "selected", column.ColumnName == editingRelationship.ChildFieldExpression);
                    builder.AddContent(195, column.ColumnName);
                    builder.AddContent(196, " (");
                    builder.AddContent(197, column.DataType);
                    builder.AddMarkupContent(198, ")\n");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(199, "\n");
                builder.OpenElement(200, "input");
                builder.AddAttribute(201, "type", "text");
                builder.AddAttribute(202, "placeholder", "or type an expression");
                builder.AddAttribute(203, "style", "margin-top:0.4rem;");
                builder.AddAttribute(204, "value", BindConverter.FormatValue(editingRelationship.ChildFieldExpression));
                builder.AddAttribute(205, "onchange", EventCallback.Factory.CreateBinder(this, value => editingRelationship.ChildFieldExpression = value, editingRelationship.ChildFieldExpression));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(206, "div");
            builder.AddAttribute(207, "class", "login-field");
            builder.AddMarkupContent(208, "<label>Join Order</label>\n");
            builder.OpenElement(209, "input");
            builder.AddAttribute(210, "type", "number");
            // JoinOrder is formatted and parsed with the invariant culture so the number input
            // reads the same in every locale.
            builder.AddAttribute(211, "value", BindConverter.FormatValue(editingRelationship.JoinOrder, CultureInfo.InvariantCulture));
            builder.AddAttribute(212, "onchange", EventCallback.Factory.CreateBinder(this, value => editingRelationship.JoinOrder = value, editingRelationship.JoinOrder, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(213, "div");
            builder.AddAttribute(214, "class", "admin-modal-actions");
            builder.OpenElement(215, "button");
            builder.AddAttribute(216, "class", "admin-btn");
            builder.AddAttribute(217, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveRelationship));
            // Save stays disabled during a save and during column loading, which covers the time
            // before the pickers exist.
            builder.AddAttribute(218, "disabled", isSaving || isLoadingColumns);
            builder.AddContent(219, isSaving ? "Saving..." : "Save");
            builder.CloseElement();
            builder.AddMarkupContent(220, "\n");
            builder.OpenElement(221, "button");
            builder.AddAttribute(222, "class", "admin-btn-secondary");
            builder.AddAttribute(223, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelForm));
            builder.AddContent(224, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Confirmation modal for the row stored in deletingRelationship; a read-only error set by
        /// ConfirmDelete is shown inside it.
        /// </summary>
        private void RenderDeleteConfirm(RenderTreeBuilder builder)
        {
            builder.OpenElement(225, "div");
            builder.AddAttribute(226, "class", "admin-modal-backdrop");
            builder.OpenElement(227, "div");
            builder.AddAttribute(228, "class", "admin-modal");
            builder.AddMarkupContent(229, "<h3>Confirm Delete</h3>\n");
            builder.AddMarkupContent(230, "<p>Are you sure you want to delete this join condition?</p>");
            if (!string.IsNullOrEmpty(deleteError))
            {
                builder.OpenElement(231, "div");
                builder.AddAttribute(232, "class", "login-error");
                builder.AddContent(233, deleteError);
                builder.CloseElement();
            }
            builder.OpenElement(234, "div");
            builder.AddAttribute(235, "class", "admin-modal-actions");
            builder.OpenElement(236, "button");
            builder.AddAttribute(237, "class", "admin-btn admin-btn-danger");
            builder.AddAttribute(238, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
            builder.AddContent(239, "Delete");
            builder.CloseElement();
            builder.AddMarkupContent(240, "\n");
            builder.OpenElement(241, "button");
            builder.AddAttribute(242, "class", "admin-btn-secondary");
            // Cancel only hides the dialog; deleteError and deletingRelationship are reset by the
            // next DeleteRelationship call.
            builder.AddAttribute(243, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showDeleteConfirm = false; }));
            builder.AddContent(244, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Loads everything the page needs in order: tooltip text, this level, every level of the
        /// template to find the parent, the template's data source key, and finally the joins.
        /// isLoading is cleared only after the last of these awaits.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await TooltipTextSvc.EnsureLoadedAsync();
            var level = await ConfigService.GetTemplateLevelAsync(LevelKey);
            levelName = level?.DisplayName ?? "Unknown Level";
            // A missing level leaves the table name empty, so LoadColumns later returns no child
            // columns for it.
            childSchemaName = level?.SchemaName ?? "dbo";
            childTableName = level?.TableName ?? "";

            // Find the parent level
            var allLevels = await ConfigService.GetTemplateLevelsAsync(TemplateKey);
            // The parent is the level whose LevelOrder is exactly one less. For example, a current
            // order of 3 looks for order 2. The first level, or a gap in the numbering, leaves no
            // parent, and the parent fields fall back to "Parent", "dbo" and "".
            var currentLevel = allLevels.FirstOrDefault(l => l.LevelKey == LevelKey);
            var parentLevel = currentLevel != null
                ? allLevels.FirstOrDefault(l => l.LevelOrder == currentLevel.LevelOrder - 1)
                : null;
            parentLevelName = parentLevel?.DisplayName ?? "Parent";
            parentSchemaName = parentLevel?.SchemaName ?? "dbo";
            parentTableName = parentLevel?.TableName ?? "";

            // Get DataSource key from template
            var template = await ConfigService.GetTemplateAsync(TemplateKey);
            // Falls back to 0 when the template is not found; that value is passed unchanged to
            // SchemaService.
            dataSourceKey = template?.DataSourceKey ?? 0;

            // Relationships are loaded last, and the page switches from loading to the list or the
            // empty message only after this.
            relationships = await ConfigService.GetLevelRelationshipsAsync(LevelKey);
            isLoading = false;
        }

        /// <summary>
        /// Fetches column lists for the parent and child tables one after the other. An empty table
        /// name gives an empty list without calling SchemaService. The flag is set around both
        /// awaits so renders in between show "Detecting columns...".
        /// </summary>
        private async Task LoadColumns()
        {
            isLoadingColumns = true;
            // With no parent table the parent list is empty, so DetectMatches finds nothing and
            // the pickers offer only the placeholder.
            parentColumns = string.IsNullOrEmpty(parentTableName)
                ? new List<ColumnInfo>()
                : await SchemaService.GetColumnsAsync(dataSourceKey, parentSchemaName, parentTableName);
            childColumns = string.IsNullOrEmpty(childTableName)
                ? new List<ColumnInfo>()
                : await SchemaService.GetColumnsAsync(dataSourceKey, childSchemaName, childTableName);
            isLoadingColumns = false;
        }

        /// <summary>
        /// Inner join of parent and child columns on their lowercased (name, type) pairs. For
        /// example, parent CustomerID int and child customerid INT give one match, shown as
        /// CustomerID → customerid with the parent's type. Every matching pair is returned, so
        /// duplicate keys on either side produce several matches. Results follow parent-column
        /// order.
        /// </summary>
        private List<AutoSuggestMatch> DetectMatches()
        {
            return parentColumns
                .Join(childColumns,
                    p => (p.ColumnName.ToLower(), p.DataType.ToLower()),
                    c => (c.ColumnName.ToLower(), c.DataType.ToLower()),
                    (p, c) => new AutoSuggestMatch
                    {
                        ParentField = p.ColumnName,
                        ChildField  = c.ColumnName,
                        DataType    = p.DataType
                    })
                .ToList();
        }

        /// <summary>
        /// One suggested pairing from DetectMatches; it holds the display names, the parent's data
        /// type and the checkbox state used by the suggestion panel.
        /// </summary>
        private class AutoSuggestMatch
        {
            public string ParentField { get; set; } = "";
            public string ChildField  { get; set; } = "";
            public string DataType    { get; set; } = "";
            /// <summary>
            /// Defaults to true, so every suggestion starts ticked and "Add N Joins" saves them all
            /// unless the user unticks some.
            /// </summary>
            public bool   Selected    { get; set; } = true;
        }

        /// <summary>
        /// A null select value is stored as "", which counts as missing during validation.
        /// </summary>
        private void OnParentFieldSelected(ChangeEventArgs e)
        {
            editingRelationship.ParentFieldExpression = e.Value?.ToString() ?? "";
        }

        private void OnChildFieldSelected(ChangeEventArgs e)
        {
            editingRelationship.ChildFieldExpression = e.Value?.ToString() ?? "";
        }

        private void UseSuggestion(AutoSuggestMatch match)
        {
            editingRelationship.ParentFieldExpression = match.ParentField;
            editingRelationship.ChildFieldExpression  = match.ChildField;
        }

        /// <summary>
        /// Opens the form for a new join. JoinOrder is the current count plus one, so with 2
        /// existing joins the new one gets 3 whatever orders those two have. showForm is set before
        /// the column load so the modal shows the detecting message, and matches are stored only
        /// after detection, so the panel never shows a partial list.
        /// </summary>
        private async Task AddNew()
        {
            editingRelationship  = new ConfigTemplateLevelRelationship { LevelKey = LevelKey, JoinOrder = relationships.Count + 1 };
            formError            = "";
            autoSuggestMatches   = new();
            showManualForm       = false;
            showForm             = true;
            await LoadColumns();
            // A single match is pre-filled into the form; two or more are left for the checkbox
            // panel.
            var matches = DetectMatches();
            if (matches.Count == 1)
            {
                editingRelationship.ParentFieldExpression = matches[0].ParentField;
                editingRelationship.ChildFieldExpression  = matches[0].ChildField;
            }
            autoSuggestMatches = matches;
        }

        /// <summary>
        /// Opens the form for an existing join on a copy of the row, so edits and Cancel never
        /// change the list until a save reloads it.
        /// </summary>
        private async Task EditRelationship(ConfigTemplateLevelRelationship rel)
        {
            editingRelationship  = new ConfigTemplateLevelRelationship
            {
                RelationshipKey       = rel.RelationshipKey,
                LevelKey              = rel.LevelKey,
                ParentFieldExpression = rel.ParentFieldExpression,
                ChildFieldExpression  = rel.ChildFieldExpression,
                JoinOrder             = rel.JoinOrder
            };
            formError = "";
            autoSuggestMatches = new();
            await LoadColumns();
            // The form opens only after columns load, so editing never shows the detecting
            // message.
            showForm = true;
        }

        /// <summary>
        /// Only records the target and opens the confirmation; nothing is deleted until
        /// ConfirmDelete runs.
        /// </summary>
        private void DeleteRelationship(ConfigTemplateLevelRelationship rel)
        {
            deletingRelationship = rel;
            deleteError = "";
            showDeleteConfirm = true;
        }

        /// <summary>
        /// Deletes the chosen join and reloads the list from the service. In read-only mode it sets
        /// an error and keeps the dialog open. With no target it just closes.
        /// </summary>
        private async Task ConfirmDelete()
        {
            if (AuthState.IsDesignerReadOnly) { deleteError = "Read-only mode is enabled — changes cannot be saved."; return; }
            if (deletingRelationship != null)
            {
                await ConfigService.DeleteLevelRelationshipAsync(deletingRelationship.RelationshipKey);
                relationships = await ConfigService.GetLevelRelationshipsAsync(LevelKey);
            }
            showDeleteConfirm = false;
        }

        /// <summary>
        /// Validates and saves the join being edited, then reloads the list and closes the form. A
        /// failed check sets formError and keeps the form open with its values.
        /// </summary>
        private async Task SaveRelationship()
        {
            // The read-only check comes before validation, so in read-only mode only that message
            // is shown.
            if (AuthState.IsDesignerReadOnly) { formError = "Read-only mode is enabled — changes cannot be saved."; return; }
            if (string.IsNullOrWhiteSpace(editingRelationship.ParentFieldExpression))
            {
                formError = "Please enter a parent field expression.";
                return;
            }
            if (string.IsNullOrWhiteSpace(editingRelationship.ChildFieldExpression))
            {
                formError = "Please enter a child field expression.";
                return;
            }

            // isSaving disables the Save button and changes its label during the round trip.
            isSaving = true;
            formError = "";

            // editingRelationship is sent as it is; its RelationshipKey is 0 for new joins and the
            // original key for edited ones.
            await ConfigService.SaveLevelRelationshipAsync(editingRelationship);
            relationships = await ConfigService.GetLevelRelationshipsAsync(LevelKey);

            isSaving = false;
            showForm = false;
        }

        /// <summary>
        /// Hides the form and clears the manual flag and error; editingRelationship is left as is
        /// because AddNew and EditRelationship replace it.
        /// </summary>
        private void CancelForm()
        {
            showForm = false;
            showManualForm = false;
            formError = "";
        }

        /// <summary>
        /// Saves every ticked suggestion as its own new join, one awaited call at a time, then
        /// reloads the list once and closes the form.
        /// </summary>
        private async Task SaveBulkSuggestions()
        {
            if (AuthState.IsDesignerReadOnly) { formError = "Read-only mode is enabled — changes cannot be saved."; return; }
            // Nothing ticked means no action, and the form stays open.
            var selected = autoSuggestMatches.Where(m => m.Selected).ToList();
            if (!selected.Any()) return;
            isSaving = true;
            formError = "";
            // Orders are numbered from the current count plus one. For example, 2 existing joins
            // and 3 ticked matches save orders 3, 4 and 5 in panel order.
            int order = relationships.Count + 1;
            foreach (var match in selected)
            {
                await ConfigService.SaveLevelRelationshipAsync(new ConfigTemplateLevelRelationship
                {
                    LevelKey              = LevelKey,
                    ParentFieldExpression = match.ParentField,
                    ChildFieldExpression  = match.ChildField,
                    JoinOrder             = order++
                });
            }
            // A single reload after the loop makes the table show every saved join together.
            relationships = await ConfigService.GetLevelRelationshipsAsync(LevelKey);
            isSaving = false;
            showForm = false;
            showManualForm = false;
        }

        /// <summary>
        /// Returns to the level list of the same template.
        /// </summary>
        private void GoBack()
        {
            Navigation.NavigateTo($"/admin/templates/{TemplateKey}/levels");
        }
    }
}
