/*
 * Blazor admin page, written as a hand-built render tree, where designers manage the filters for
 * one template level: list them, add or edit one in a modal, reorder with up and down buttons, or
 * delete after confirming. On start it loads the level's details, the columns of its table from
 * the schema service, and the level's filters. Every handler changes component fields that
 * BuildRenderTree then reads. Each handler that changes data stops first when the designer is
 * read-only, calls ConfigService to save or delete, and then reloads the whole filter list from
 * ConfigService, so the page always shows the stored order rather than patching its copy in place.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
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
    /// Apart from this policy, BuildRenderTree checks the login and designer flags itself and shows
    /// an access-denied box if either is missing.
    /// </summary>
    [Authorize(Policy = "DesignerAccess")]
    [Route("/admin/templates/{TemplateKey:int}/levels/{LevelKey:int}/filters")]
    public class TemplateLevelFilters : ComponentBase
    {
        /// <summary>
        /// Gives the logged-in and designer-access flags for the render check, and the read-only
        /// flag that every saving handler checks first.
        /// </summary>
        [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        /// <summary>
        /// ConfigService reads and writes the level, its data source key and its filters; every
        /// change made on this page goes through it.
        /// </summary>
        [Inject] private ConfigService ConfigService { get; set; } = default!;
        /// <summary>
        /// Supplies the column names and data types that fill the Field dropdown and drive the
        /// filter-type suggestion.
        /// </summary>
        [Inject] private SchemaService SchemaService { get; set; } = default!;
        /// <summary>
        /// Gives the text for data-tooltip attributes and info icons; it is loaded once in
        /// OnInitializedAsync before the level data.
        /// </summary>
        [Inject] private TooltipTextService TooltipTextSvc { get; set; } = default!;

        /// <summary>Renders a small "ⓘ" info icon with a tooltip when text exists for the key.</summary>
        private RenderFragment InfoIcon(string key) => builder =>
        {
            var text = TooltipTextSvc.Get(key);
            // With no text for the key, the fragment adds nothing, so the "Filter Type" header
            // then shows only its label.
            if (string.IsNullOrEmpty(text)) return;
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "admin-th-info");
            builder.AddAttribute(2, "data-info", text);
            builder.AddContent(3, "ⓘ");
            builder.CloseElement();
        };

        /// <summary>
        /// Route values: the template key appears only in the route, while LevelKey picks the
        /// level, its filters and the key new filters get.
        /// </summary>
        [Parameter] public int TemplateKey { get; set; }
        [Parameter] public int LevelKey { get; set; }
        /// <summary>
        /// Read from the returnExpanded query value; GoBack passes it on to the analysis page when
        /// it is greater than zero.
        /// </summary>
        [SupplyParameterFromQuery(Name = "returnExpanded")] public int ReturnExpanded { get; set; }

        /// <summary>
        /// Stays true until OnInitializedAsync has loaded the filters, so the first render shows
        /// "Loading..." and not the empty-list text.
        /// </summary>
        private bool isLoading = true;
        private bool showForm;
        private bool showDeleteConfirm;
        private bool isSaving;
        /// <summary>
        /// Nothing in this class sets this to true, so the Field select is always rendered in place
        /// of the loading text.
        /// </summary>
        private bool isLoadingColumns;
        private string formError = "";
        private string deleteError = "";
        /// <summary>
        /// Error text above the list, set by AddNew when the 8-filter cap is hit and by the move
        /// buttons in read-only mode; only MoveUp and MoveDown clear it.
        /// </summary>
        private string listMessage = "";

        /// <summary>
        /// Filters of this level as last loaded from ConfigService; each save, delete or move
        /// replaces the whole list.
        /// </summary>
        private List<ConfigLevelFilter> filters = new();
        private List<ColumnInfo> availableColumns = new();
        /// <summary>
        /// Working copy that the add/edit modal binds to; EditFilter copies the row into it, so
        /// cancelling leaves the listed row unchanged.
        /// </summary>
        private ConfigLevelFilter editingFilter = new();
        /// <summary>
        /// Row chosen in the list for deletion; ConfirmDelete does nothing with the store when this
        /// is null.
        /// </summary>
        private ConfigLevelFilter? deletingFilter;
        private string levelName = "";
        private string schemaName = "";
        private string tableName = "";
        /// <summary>
        /// Data source of the level; columns are fetched only when it is greater than zero,
        /// otherwise the Field dropdown offers no columns.
        /// </summary>
        private int dataSourceKey;

        /// <summary>
        /// Sequence numbers are fixed per source location, not per row, so the loop reuses 57 to 95
        /// for every filter and Blazor can diff rows by position.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Level Filters")));
            builder.CloseComponent();

            // Drawn on every render: without login or designer access only the box and its login
            // button appear, and nothing below is built.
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

            // The banner only warns; the handlers themselves check the same flag and refuse to
            // save.
            if (AuthState.IsDesignerReadOnly)
                builder.AddMarkupContent(14, "<div class=\"admin-readonly-banner\">View only — read-only Designer mode is enabled. Changes cannot be saved.</div>");

            // Shows listMessage in the error style above the page header, for example the 8-filter
            // limit text from AddNew.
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
            builder.AddMarkupContent(24, " — Filters");
            builder.CloseElement();
            builder.AddMarkupContent(25, "\n");
            builder.AddMarkupContent(26, "<p class=\"admin-welcome\">Configure the filters available to users at this level</p>");
            builder.CloseElement();
            builder.AddMarkupContent(27, "\n");
            builder.OpenElement(28, "div");
            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "class", "admin-btn");
            // Tooltip texts are read on every render, so renders done before the tooltip load has
            // finished may get empty text.
            builder.AddAttribute(31, "data-tooltip", TooltipTextSvc.Get("TLF_AddFilter"));
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNew));
            builder.AddContent(33, "+ Add Filter");
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n");
            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "class", "admin-btn-secondary");
            builder.AddAttribute(37, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddMarkupContent(39, "← Back");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Filter list
            if (isLoading)
            {
                // isLoading is checked first, so an empty list is not reported as "no filters"
                // while the load is still running.
                builder.AddMarkupContent(40, "<p>Loading...</p>");
            }
            else if (filters.Count == 0)
            {
                builder.AddMarkupContent(41, "<p class=\"admin-empty\">No filters configured yet. Click Add Filter to get started.</p>");
            }
            else
            {
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "admin-table");
                builder.OpenElement(44, "table");
                builder.OpenElement(45, "thead");
                builder.OpenElement(46, "tr");
                builder.AddMarkupContent(47, "<th>Order</th>\n");
                builder.AddMarkupContent(48, "<th>Field</th>\n");
                builder.AddMarkupContent(49, "<th>Display Name</th>\n");
                builder.OpenElement(50, "th");
                builder.AddContent(51, "Filter Type ");
                builder.AddContent(52, InfoIcon("TF_InfoFilterType"));
                builder.CloseElement();
                builder.AddMarkupContent(53, "\n");
                builder.AddMarkupContent(54, "<th>Actions</th>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(55, "\n");
                builder.OpenElement(56, "tbody");
                // Rows are sorted by FilterOrder only for display; filters itself keeps whatever
                // order ConfigService returned.
                foreach (var filter in filters.OrderBy(f => f.FilterOrder))
                {
                    builder.OpenElement(57, "tr");
                    builder.OpenElement(58, "td");
                    builder.AddContent(59, filter.FilterOrder);
                    builder.CloseElement();
                    builder.AddMarkupContent(60, "\n");
                    builder.OpenElement(61, "td");
                    builder.AddContent(62, filter.FieldName);
                    builder.CloseElement();
                    builder.AddMarkupContent(63, "\n");
                    builder.OpenElement(64, "td");
                    builder.AddContent(65, filter.DisplayName);
                    builder.CloseElement();
                    builder.AddMarkupContent(66, "\n");
                    builder.OpenElement(67, "td");
                    builder.AddContent(68, filter.FilterType);
                    builder.CloseElement();
                    builder.AddMarkupContent(69, "\n");
                    builder.OpenElement(70, "td");

                    builder.OpenElement(71, "button");
                    builder.AddAttribute(72, "class", "admin-btn-small");
                    builder.AddAttribute(73, "data-tooltip", TooltipTextSvc.Get("TF_MoveUp"));
                    builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveUp(filter)));
                    // Blazor leaves out a false boolean attribute, so only the row with order 1
                    // gets a disabled up button.
                    builder.AddAttribute(75, "disabled", filter.FilterOrder == 1);
                    builder.AddMarkupContent(76, "▲");
                    builder.CloseElement();
                    builder.AddMarkupContent(77, "\n");

                    builder.OpenElement(78, "button");
                    builder.AddAttribute(79, "class", "admin-btn-small");
                    builder.AddAttribute(80, "data-tooltip", TooltipTextSvc.Get("TF_MoveDown"));
                    builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveDown(filter)));
                    // Disables the down button on the row whose order equals the filter count,
                    // e.g. order 4 of 4 filters.
                    builder.AddAttribute(82, "disabled", filter.FilterOrder == filters.Count);
                    builder.AddMarkupContent(83, "▼");
                    builder.CloseElement();
                    builder.AddMarkupContent(84, "\n");

                    builder.OpenElement(85, "button");
                    builder.AddAttribute(86, "class", "admin-btn-small");
                    builder.AddAttribute(87, "data-tooltip", TooltipTextSvc.Get("TF_EditFilter"));
                    // Passes the row object, which EditFilter copies, so the form never edits the
                    // listed filter directly.
                    builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditFilter(filter)));
                    builder.AddContent(89, "Edit");
                    builder.CloseElement();
                    builder.AddMarkupContent(90, "\n");

                    builder.OpenElement(91, "button");
                    builder.AddAttribute(92, "class", "admin-btn-small admin-btn-danger");
                    builder.AddAttribute(93, "data-tooltip", TooltipTextSvc.Get("TF_DeleteFilter"));
                    // Only opens the confirmation modal; nothing is deleted until ConfirmDelete
                    // runs.
                    builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteFilter(filter)));
                    builder.AddContent(95, "Delete");
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Add / edit modal
            if (showForm)
            {
                builder.OpenElement(96, "div");
                builder.AddAttribute(97, "class", "admin-modal-backdrop");
                builder.OpenElement(98, "div");
                builder.AddAttribute(99, "class", "admin-modal");
                builder.OpenElement(100, "h3");
                // A FilterKey of 0 marks a filter not saved yet, which AddNew creates, so the
                // title reads "Add Filter"; copies of stored rows read "Edit Filter".
                builder.AddContent(101, editingFilter.FilterKey == 0 ? "Add Filter" : "Edit Filter");
                builder.CloseElement();

                if (!string.IsNullOrEmpty(formError))
                {
                    builder.OpenElement(102, "div");
                    builder.AddAttribute(103, "class", "login-error");
                    builder.AddContent(104, formError);
                    builder.CloseElement();
                }

                builder.OpenElement(105, "div");
                builder.AddAttribute(106, "class", "login-field");
                builder.AddMarkupContent(107, "<label>Field</label>");
                if (isLoadingColumns)
                {
                    builder.AddMarkupContent(108, "<p style=\"font-size:0.85rem; color:#888;\">Loading fields...</p>");
                }
                else
                {
                    // The select has no bound value; each option's selected flag picks the current
                    // FieldName, and a change goes to OnFieldSelected and not to a simple binder.
                    builder.OpenElement(109, "select");
                    builder.AddAttribute(110, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFieldSelected));
                    builder.OpenElement(111, "option");
                    // The placeholder option has an empty value, so picking it sets FieldName to
                    // "" and SaveFilter then asks for a field.
                    builder.AddAttribute(112, "value");
                    builder.AddContent(113, "-- Select a field --");
                    builder.CloseElement();
                    foreach (var column in availableColumns)
                    {
                        builder.OpenElement(114, "option");
                        builder.AddAttribute(115, "value", column.ColumnName);
                        // Marks as selected the option whose column name equals the filter's
                        // current field, so editing opens on the saved field.
                        builder.AddAttribute(116, "selected", column.ColumnName == editingFilter.FieldName);
                        builder.AddContent(117, column.ColumnName);
                        builder.AddContent(118, " (");
                        // Each option shows the column name with its data type in brackets, e.g.
                        // "Status (nvarchar)".
                        builder.AddContent(119, column.DataType);
                        builder.AddMarkupContent(120, ")\n");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(121, "\n\n");

                builder.OpenElement(122, "div");
                builder.AddAttribute(123, "class", "login-field");
                builder.AddMarkupContent(124, "<label>Display Name</label>\n");
                builder.OpenElement(125, "input");
                builder.AddAttribute(126, "type", "text");
                builder.AddAttribute(127, "placeholder", "e.g. Status");
                builder.AddAttribute(128, "value", BindConverter.FormatValue(editingFilter.DisplayName));
                // CreateBinder writes the typed text into editingFilter.DisplayName on change; the
                // value passed last is the current value the binder starts from.
                builder.AddAttribute(129, "onchange", EventCallback.Factory.CreateBinder(this, value => editingFilter.DisplayName = value, editingFilter.DisplayName));
                // Tells the renderer that this onchange updates the value attribute, so the diff
                // keeps what the browser holds and the bound value stays in step.
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(130, "\n\n");

                builder.OpenElement(131, "div");
                builder.AddAttribute(132, "class", "login-field");
                builder.AddMarkupContent(133, "<label>Filter Type</label>\n");
                builder.OpenElement(134, "select");
                // The filter type is bound two ways, so OnFieldSelected's suggestion shows here on
                // the next render and a manual choice writes back to editingFilter.
                builder.AddAttribute(135, "value", BindConverter.FormatValue(editingFilter.FilterType));
                builder.AddAttribute(136, "onchange", EventCallback.Factory.CreateBinder(this, value => editingFilter.FilterType = value, editingFilter.FilterType));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(137, "option");
                builder.AddAttribute(138, "value", "Dropdown");
                builder.AddMarkupContent(139, "Dropdown — distinct values from database");
                builder.CloseElement();
                builder.AddMarkupContent(140, "\n");
                builder.OpenElement(141, "option");
                builder.AddAttribute(142, "value", "Text");
                builder.AddMarkupContent(143, "Text — free text search");
                builder.CloseElement();
                builder.AddMarkupContent(144, "\n");
                builder.OpenElement(145, "option");
                builder.AddAttribute(146, "value", "Boolean");
                builder.AddMarkupContent(147, "Boolean — true/false toggle");
                builder.CloseElement();
                builder.AddMarkupContent(148, "\n");
                builder.OpenElement(149, "option");
                builder.AddAttribute(150, "value", "DateRange");
                builder.AddMarkupContent(151, "Date Range — between two dates");
                builder.CloseElement();
                builder.AddMarkupContent(152, "\n");
                builder.OpenElement(153, "option");
                builder.AddAttribute(154, "value", "NumericRange");
                builder.AddMarkupContent(155, "Numeric Range — between two numbers");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(156, "\n\n");

                builder.OpenElement(157, "div");
                builder.AddAttribute(158, "class", "join-hint");
                // The hint follows the current FilterType; a type outside these five leaves the
                // hint box empty.
                if (editingFilter.FilterType == "Dropdown")
                    builder.AddMarkupContent(159, "<p>Distinct values will be loaded from the database when the user opens the filter.</p>");
                else if (editingFilter.FilterType == "Text")
                    builder.AddMarkupContent(160, "<p>User types a search term. Matches records where the field contains the text.</p>");
                else if (editingFilter.FilterType == "Boolean")
                    builder.AddMarkupContent(161, "<p>Shows as a toggle button. Use for bit/boolean fields like IsComplete, IsBlocked.</p>");
                else if (editingFilter.FilterType == "DateRange")
                    builder.AddMarkupContent(162, "<p>User picks a from and to date. Use for planned/actual start/end date fields.</p>");
                else if (editingFilter.FilterType == "NumericRange")
                    builder.AddMarkupContent(163, "<p>User enters min and max values. Use for numeric fields like PercentComplete.</p>");
                builder.CloseElement();
                builder.AddMarkupContent(164, "\n\n");

                builder.OpenElement(165, "div");
                builder.AddAttribute(166, "class", "admin-modal-actions");
                builder.OpenElement(167, "button");
                builder.AddAttribute(168, "class", "admin-btn");
                builder.AddAttribute(169, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveFilter));
                // Disabled while isSaving is true, so a second click during a save cannot start
                // another save.
                builder.AddAttribute(170, "disabled", isSaving);
                builder.AddContent(171, isSaving ? "Saving..." : "Save");
                builder.CloseElement();
                builder.AddMarkupContent(172, "\n");
                builder.OpenElement(173, "button");
                builder.AddAttribute(174, "class", "admin-btn-secondary");
                builder.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelForm));
                builder.AddContent(176, "Cancel");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            // Delete confirmation modal
            if (showDeleteConfirm)
            {
                builder.OpenElement(177, "div");
                builder.AddAttribute(178, "class", "admin-modal-backdrop");
                builder.OpenElement(179, "div");
                builder.AddAttribute(180, "class", "admin-modal");
                builder.AddMarkupContent(181, "<h3>Confirm Delete</h3>\n");
                builder.OpenElement(182, "p");
                builder.AddContent(183, "Are you sure you want to delete the ");
                builder.OpenElement(184, "strong");
                // With the null-conditional, a missing deletingFilter renders an empty name and
                // not an exception.
                builder.AddContent(185, deletingFilter?.DisplayName);
                builder.CloseElement();
                builder.AddContent(186, " filter?");
                builder.CloseElement();

                if (!string.IsNullOrEmpty(deleteError))
                {
                    builder.OpenElement(187, "div");
                    builder.AddAttribute(188, "class", "login-error");
                    builder.AddContent(189, deleteError);
                    builder.CloseElement();
                }

                builder.OpenElement(190, "div");
                builder.AddAttribute(191, "class", "admin-modal-actions");
                builder.OpenElement(192, "button");
                builder.AddAttribute(193, "class", "admin-btn admin-btn-danger");
                builder.AddAttribute(194, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
                builder.AddContent(195, "Delete");
                builder.CloseElement();
                builder.AddMarkupContent(196, "\n");
                builder.OpenElement(197, "button");
                builder.AddAttribute(198, "class", "admin-btn-secondary");
                // Cancel only hides the modal; deletingFilter keeps its value until the next
                // DeleteFilter replaces it.
                builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showDeleteConfirm = false));
                builder.AddContent(200, "Cancel");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Steps run in order: tooltips, level details, data source key, columns (only for a
        /// positive key), then filters; isLoading is cleared last.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await TooltipTextSvc.EnsureLoadedAsync();
            var level = await ConfigService.GetTemplateLevelAsync(LevelKey);
            // A missing level falls back to "Unknown Level", the "dbo" schema and an empty table
            // name, so the page still renders.
            levelName = level?.DisplayName ?? "Unknown Level";
            schemaName = level?.SchemaName ?? "dbo";
            tableName = level?.TableName ?? "";
            // The data source key is looked up by level, apart from the level record, and is used
            // only to fetch columns.
            dataSourceKey = await ConfigService.GetDataSourceKeyForLevelAsync(LevelKey);

            // With no positive data source key the column list stays empty, so the Field dropdown
            // offers only its placeholder.
            if (dataSourceKey > 0)
                availableColumns = await SchemaService.GetColumnsAsync(dataSourceKey, schemaName, tableName);

            filters = await ConfigService.GetLevelFiltersAsync(LevelKey);
            isLoading = false;
        }

        /// <summary>
        /// Opens the form for a new filter unless the level already has 8 filters, in which case it
        /// sets listMessage and leaves the form closed.
        /// </summary>
        private void AddNew()
        {
            if (filters.Count >= 8)
            {
                listMessage = "Maximum of 8 filters allowed per level. Please delete an existing filter before adding a new one.";
                return;
            }

            // The new filter goes after the current highest order: with orders 1, 2 and 5 it gets
            // 6, and in an empty list it gets 1.
            editingFilter = new ConfigLevelFilter
            {
                LevelKey = LevelKey,
                FilterType = "Dropdown",
                FilterOrder = filters.Any() ? filters.Max(f => f.FilterOrder) + 1 : 1
            };
            formError = "";
            showForm = true;
        }

        /// <summary>
        /// Copies the fields of the chosen row into a new object, so edits made in the modal reach
        /// the list only after a save and reload.
        /// </summary>
        private void EditFilter(ConfigLevelFilter filter)
        {
            editingFilter = new ConfigLevelFilter
            {
                FilterKey = filter.FilterKey,
                LevelKey = filter.LevelKey,
                FieldName = filter.FieldName,
                DisplayName = filter.DisplayName,
                FilterType = filter.FilterType,
                FilterOrder = filter.FilterOrder,
            };
            formError = "";
            showForm = true;
        }

        /// <summary>
        /// Takes the picked column name, suggests a display name only when none is entered yet, and
        /// then resets the filter type from the column's data type.
        /// </summary>
        private void OnFieldSelected(ChangeEventArgs e)
        {
            var fieldName = e.Value?.ToString() ?? "";
            editingFilter.FieldName = fieldName;
            // Auto-suggest display name from field name
            if (string.IsNullOrEmpty(editingFilter.DisplayName))
                editingFilter.DisplayName = DisplayNameHelper.ToDisplayName(fieldName);

            // Auto-suggest filter type based on column data type
            var col = availableColumns.FirstOrDefault(c => c.ColumnName == fieldName);
            if (col != null)
            {
                // Overrides any type chosen before, e.g. "bit" gives Boolean, "datetime2" gives
                // DateRange, "money" gives NumericRange, and "nvarchar" or any other type gives
                // Dropdown.
                editingFilter.FilterType = col.DataType switch
                {
                    "bit"                                               => "Boolean",
                    "datetime" or "datetime2" or "date"                => "DateRange",
                    "int" or "bigint" or "smallint" or "tinyint"
                        or "real" or "decimal" or "numeric"
                        or "float" or "money" or "smallmoney"          => "NumericRange",
                    _                                                   => "Dropdown"
                };
            }
        }

        /// <summary>
        /// Checks run in order (read-only, field, display name, duplicate field); the first failure
        /// sets formError and leaves the modal open.
        /// </summary>
        private async Task SaveFilter()
        {
            if (AuthState.IsDesignerReadOnly)
            {
                formError = "Read-only mode is enabled — changes cannot be saved.";
                return;
            }

            if (string.IsNullOrWhiteSpace(editingFilter.FieldName))
            {
                formError = "Please select a field.";
                return;
            }

            if (string.IsNullOrWhiteSpace(editingFilter.DisplayName))
            {
                formError = "Please enter a display name.";
                return;
            }

            // Check for duplicate field in this level
            var duplicate = filters.Any(f =>
                f.FieldName == editingFilter.FieldName && f.FilterKey != editingFilter.FilterKey);

            if (duplicate)
            {
                formError = $"{editingFilter.FieldName} is already configured as a filter.";
                return;
            }

            // isSaving disables the Save button during the call; the form closes only after the
            // save and the reload have finished.
            isSaving = true;
            formError = "";
            await ConfigService.SaveLevelFilterAsync(editingFilter);
            // Reloads from the store, so new keys and any stored changes show in the list.
            filters = await ConfigService.GetLevelFiltersAsync(LevelKey);
            isSaving = false;
            showForm = false;
        }

        /// <summary>
        /// Stores the row and clears any earlier delete error, so the modal opens without an old
        /// message.
        /// </summary>
        private void DeleteFilter(ConfigLevelFilter filter)
        {
            deletingFilter = filter;
            deleteError = "";
            showDeleteConfirm = true;
        }

        /// <summary>
        /// In read-only mode the error shows inside the modal and it stays open; otherwise it
        /// deletes by key, reloads the list and closes.
        /// </summary>
        private async Task ConfirmDelete()
        {
            if (AuthState.IsDesignerReadOnly)
            {
                deleteError = "Read-only mode is enabled — changes cannot be saved.";
                return;
            }

            if (deletingFilter != null)
            {
                await ConfigService.DeleteLevelFilterAsync(deletingFilter.FilterKey);
                filters = await ConfigService.GetLevelFiltersAsync(LevelKey);
            }
            showDeleteConfirm = false;
        }

        /// <summary>
        /// Swaps FilterOrder with the row just above in sorted order, saves both rows and reloads;
        /// e.g. orders 2 and 3 become 3 and 2.
        /// </summary>
        private async Task MoveUp(ConfigLevelFilter filter)
        {
            if (AuthState.IsDesignerReadOnly)
            {
                listMessage = "Read-only mode is enabled — changes cannot be saved.";
                return;
            }

            listMessage = "";
            // Sorts a copy by FilterOrder, so "above" means the next lower order even when orders
            // have gaps.
            var ordered = filters.OrderBy(f => f.FilterOrder).ToList();
            var index = ordered.IndexOf(filter);
            // Index 0 is already first and -1 means the row is not in the list; either way nothing
            // changes.
            if (index <= 0) return;
            var other = ordered[index - 1];
            (filter.FilterOrder, other.FilterOrder) = (other.FilterOrder, filter.FilterOrder);
            // Both rows are saved one after the other, then the list is reloaded so the table
            // shows the stored orders.
            await ConfigService.SaveLevelFilterAsync(other);
            await ConfigService.SaveLevelFilterAsync(filter);
            filters = await ConfigService.GetLevelFiltersAsync(LevelKey);
        }

        /// <summary>
        /// Mirror of MoveUp: swaps FilterOrder with the next row in sorted order, saves both and
        /// reloads.
        /// </summary>
        private async Task MoveDown(ConfigLevelFilter filter)
        {
            if (AuthState.IsDesignerReadOnly)
            {
                listMessage = "Read-only mode is enabled — changes cannot be saved.";
                return;
            }

            listMessage = "";
            var ordered = filters.OrderBy(f => f.FilterOrder).ToList();
            var index = ordered.IndexOf(filter);
            // Stops for a row not in the list or for the last row in sorted order, since no row
            // below it exists to swap with.
            if (index < 0 || index >= ordered.Count - 1) return;
            var other = ordered[index + 1];
            (filter.FilterOrder, other.FilterOrder) = (other.FilterOrder, filter.FilterOrder);
            await ConfigService.SaveLevelFilterAsync(other);
            await ConfigService.SaveLevelFilterAsync(filter);
            filters = await ConfigService.GetLevelFiltersAsync(LevelKey);
        }

        /// <summary>
        /// Hides the form and clears its error; editingFilter is left as it is until AddNew or
        /// EditFilter replaces it.
        /// </summary>
        private void CancelForm() { showForm = false; formError = ""; }

        /// <summary>
        /// Returns to the analysis page and passes returnExpanded on as "expanded" when positive,
        /// e.g. 7 gives "/admin/analysis?expanded=7".
        /// </summary>
        private void GoBack() => Navigation.NavigateTo(
            ReturnExpanded > 0 ? $"/admin/analysis?expanded={ReturnExpanded}" : "/admin/analysis");
    }
}
