/*
 * Renders an admin page, built directly as a Blazor render tree, for listing, adding, editing and
 * deleting the computed fields of one template level. Each field is either arithmetic (Field A, an
 * operator, then Field B) or conditional (Field A when a chosen column equals a chosen value).
 * OnInitializedAsync loads the level, its table's columns through SchemaService, and the existing
 * fields and template measures from ConfigService. BuildRenderTree then draws the list plus
 * whichever modal the boolean flags select. Every form edits one shared working copy,
 * editingField, which the Add and Edit handlers replace, the change handlers mutate, and SaveField
 * validates before persisting and reloading the list.
 */
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;

namespace VisualNavigator.Components.Pages.Admin
{
    /// <summary>
    /// The policy gates the route, but BuildRenderTree still checks AuthState itself and renders an
    /// access-denied box when the user is not logged in or lacks designer access.
    /// </summary>
    [Authorize(Policy = "DesignerAccess")]
    [Route("/admin/templates/{TemplateKey:int}/levels/{LevelKey:int}/computedfields")]
    public class LevelComputedFields : ComponentBase
    {
        /// <summary>
        /// Route value from the URL; the int constraint means a non-numeric segment does not match
        /// this page at all.
        /// </summary>
        [Parameter] public int TemplateKey { get; set; }
        /// <summary>
        /// Key of the level whose fields are listed; it is also stamped onto every new field and
        /// used to reload the list after each save or delete.
        /// </summary>
        [Parameter] public int LevelKey { get; set; }
        /// <summary>
        /// Read from the query string; it stays 0 when the parameter is absent, and GoBack only
        /// passes it on when it is greater than 0.
        /// </summary>
        [SupplyParameterFromQuery(Name = "returnExpanded")] public int ReturnExpanded { get; set; }
        [Inject] private AppAuthStateProvider AuthState { get; set; } = null!;
        [Inject] private NavigationManager Navigation { get; set; } = null!;
        [Inject] private ConfigService ConfigService { get; set; } = null!;
        [Inject] private SchemaService SchemaService { get; set; } = null!;
        /// <summary>
        /// Supplies tooltip text by key; OnInitializedAsync awaits EnsureLoadedAsync on it before
        /// doing any other loading.
        /// </summary>
        [Inject] private TooltipTextService TooltipTextSvc { get; set; } = null!;

        /// <summary>
        /// Builds a small info marker for a table header from a tooltip key; when the key yields no
        /// text the fragment adds nothing, so the header shows only its label.
        /// </summary>
        private RenderFragment InfoIcon(string key) => builder =>
        {
            // The text is looked up each time the fragment renders, not when InfoIcon is called.
            var text = TooltipTextSvc.Get(key);
            if (string.IsNullOrEmpty(text)) return;
            // Sequence numbers here are local to this fragment's own builder, so they can restart
            // at 0 without clashing with the page's numbers.
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "admin-th-info");
            builder.AddAttribute(2, "data-info", text);
            builder.AddContent(3, "ⓘ");
            builder.CloseElement();
        };
        
        /// <summary>
        /// Starts true so the first render, which can happen before OnInitializedAsync finishes,
        /// shows "Loading..." instead of an empty-list message.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// Together with editingField.FieldType this picks which modal is drawn: the arithmetic
        /// form for "arithmetic", the conditional form for "conditional".
        /// </summary>
        private bool showForm;
        /// <summary>
        /// Set by DeleteField once the field is found to be unused; cleared by ConfirmDelete or the
        /// dialog's Cancel button.
        /// </summary>
        private bool showDeleteConfirm;
        /// <summary>
        /// Set by DeleteField when the usage check reports the field as in use; only the dialog's
        /// Close button clears it.
        /// </summary>
        private bool showDeleteBlocked;
        /// <summary>
        /// True only while SaveField awaits the save and the reload; it disables the Save button
        /// and changes its caption.
        /// </summary>
        private bool isSaving;
        /// <summary>
        /// Empty until loading finishes, then the level's display name or "Unknown Level" if the
        /// level was not found.
        /// </summary>
        private string levelName = "";
        /// <summary>
        /// Data source for the level's table; while it is 0 no column list or distinct-value
        /// lookups are attempted.
        /// </summary>
        private int dsKey;
        /// <summary>
        /// Schema and table of the level, passed with dsKey to every SchemaService call on this
        /// page.
        /// </summary>
        private string schemaName = "";
        private string tableName = "";
        /// <summary>
        /// While true the conditional form shows "Loading values..." in place of the condition
        /// value input.
        /// </summary>
        private bool isLoadingConditionValues;

        /// <summary>
        /// Fields stored for this level, reloaded from ConfigService after every save and delete;
        /// also used to turn stored aliases back into display names.
        /// </summary>
        private List<ConfigLevelComputedField> computedFields = new();
        /// <summary>
        /// The subset of allColumns whose data type is in NumericTypes, offered as Field A and
        /// Field B operands.
        /// </summary>
        private List<VisualNavigator.Services.ColumnInfo> numericColumns = new();
        /// <summary>
        /// Every column of the level's table, offered as condition fields whatever their type.
        /// </summary>
        private List<VisualNavigator.Services.ColumnInfo> allColumns = new();
        private List<string> conditionValues = new();  // distinct values for the selected condition field

        // Template measures sourced from this level or a level below it, offered as operands in both field flows.
        private List<ConfigTemplateMeasure> availableMeasures = new();

        /// <summary>
        /// Working copy behind both forms; EditField builds a new object from the chosen row so
        /// changes never touch computedFields until SaveField persists and reloads.
        /// </summary>
        private ConfigLevelComputedField editingField = new();
        /// <summary>
        /// Row picked for deletion; kept after the dialogs close and replaced on the next Delete
        /// click.
        /// </summary>
        private ConfigLevelComputedField? deletingField;
        /// <summary>
        /// Usage report for deletingField, fetched only for fields that already have a key.
        /// </summary>
        private ComputedFieldUsage? deleteUsage;
        /// <summary>
        /// Message shown at the top of whichever form is open; cleared when a form opens and when
        /// validation passes.
        /// </summary>
        private string formError = "";
        /// <summary>
        /// Message shown in the confirm-delete dialog, currently set only when read-only mode
        /// refuses the delete.
        /// </summary>
        private string deleteError = "";

        // Only columns of these numeric types are offered as operands.
        private static readonly HashSet<string> NumericTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "int", "decimal", "float", "numeric", "money", "smallmoney",
            "real", "bigint", "smallint", "tinyint"
        };

        /// <summary>
        /// Builds the whole page by hand. Each sequence number is a fixed constant tied to its
        /// place in this source, so elements emitted inside loops reuse the same numbers on every
        /// pass, which is what Blazor's diffing expects.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sets the browser tab title through the PageTitle component, passing its text as
            // ChildContent.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Computed Fields")));
            builder.CloseComponent();

            // Either condition failing replaces the whole page with the access-denied box and
            // returns early, so none of the admin content or modals are built.
            if (!AuthState.IsLoggedIn || !AuthState.HasDesignerAccess)
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "login-container");
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "login-box");
                builder.AddMarkupContent(7, "<h2>Access Denied</h2>\n");
                builder.OpenElement(8, "button");
                builder.AddAttribute(9, "class", "login-btn");
                // Navigates within the app without a full reload and without replacing the current
                // history entry.
                builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/login", false, false)));
                builder.AddContent(11, "Go to Login");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            // Root container for the page; it is closed by the final CloseElement at the end of
            // this method, after all the modals.
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "admin-container");

            // Read-only mode only adds this banner; the forms still open, and SaveField and
            // ConfirmDelete refuse the change with an error message instead.
            if (AuthState.IsDesignerReadOnly)
                builder.AddMarkupContent(14, "<div class=\"admin-readonly-banner\">View only — read-only Designer mode is enabled. Changes cannot be saved.</div>");

            // Page header with title and action buttons
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "admin-page-header");
            builder.OpenElement(17, "div");
            builder.OpenElement(18, "h2");
            // Added as text content, so the level name is encoded rather than parsed as markup.
            builder.AddContent(19, levelName);
            builder.AddMarkupContent(20, " — Computed Fields");
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n");
            builder.AddMarkupContent(22, "<p class=\"admin-welcome\">Define expressions and conditions that can be used as measure sources</p>");
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n");
            builder.OpenElement(24, "div");
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "class", "admin-btn");
            builder.AddAttribute(27, "data-tooltip", TooltipTextSvc.Get("CF_AddComputedField"));
            // Opens the arithmetic form with a fresh field; the next button does the same for a
            // conditional field.
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNewArithmetic));
            builder.AddContent(29, "+ Add Computed Field");
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n");
            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "class", "admin-btn");
            builder.AddAttribute(33, "data-tooltip", TooltipTextSvc.Get("CF_AddComputedField"));
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNewConditional));
            builder.AddContent(35, "+ Add Conditional Field");
            builder.CloseElement();
            builder.AddMarkupContent(36, "\n");
            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "class", "admin-btn-secondary");
            builder.AddAttribute(39, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
            // Returns to the analysis page, carrying ReturnExpanded back when it was given.
            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddMarkupContent(41, "← Back");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(42, "\n");
            // Static help text shown above the list whatever its state.
            builder.AddMarkupContent(43,
                "<div class=\"join-hint\" style=\"margin-bottom:1rem;\"><p><strong>Computed fields</strong> create virtual numeric columns from arithmetic expressions (e.g. Qty × Price).\n" +
                "<strong>Conditional fields</strong> return a column's value only when a condition is met (e.g. Cost when Category = 'Labour'), producing zero otherwise.\n" +
                "Both types can be used as measure sources and may reference other computed fields at this level, or a rolled-up Measure from this level or any level below it.\n" +
                "</p></div>");

            // Field list
            if (isLoading)
            {
                // Shown until OnInitializedAsync sets isLoading to false.
                builder.AddMarkupContent(44, "<p>Loading...</p>");
            }
            else if (computedFields.Count == 0)
            {
                // Shown only after loading when the level has no stored fields.
                builder.AddMarkupContent(45, "<p class=\"admin-empty\">No computed fields yet. Click Add Computed Field or Add Conditional Field to get started.</p>");
            }
            else
            {
                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "admin-table");
                builder.OpenElement(48, "table");
                builder.OpenElement(49, "thead");
                builder.OpenElement(50, "tr");
                builder.AddMarkupContent(51, "<th>Order</th>\n");
                builder.AddMarkupContent(52, "<th>Type</th>\n");
                builder.AddMarkupContent(53, "<th>Display Name</th>\n");
                builder.OpenElement(54, "th");
                builder.AddContent(55, "Expression ");
                // The info marker appears only if the tooltip key has text.
                builder.AddContent(56, InfoIcon("LCF_InfoExpression"));
                builder.CloseElement();
                builder.AddMarkupContent(57, "\n");
                builder.AddMarkupContent(58, "<th>Actions</th>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(59, "\n");
                builder.OpenElement(60, "tbody");

                // A new field variable is captured per iteration, so each row's Edit and Delete
                // lambdas act on that row's own field.
                foreach (var field in computedFields)
                {
                    builder.OpenElement(61, "tr");
                    builder.OpenElement(62, "td");
                    // Shown as stored; rows keep the order ConfigService returned them in, which
                    // this code does not sort.
                    builder.AddContent(63, field.FieldOrder);
                    builder.CloseElement();
                    builder.AddMarkupContent(64, "\n");
                    builder.OpenElement(65, "td");
                    // Any FieldType other than "conditional" is labelled "Computed".
                    builder.AddContent(66, field.FieldType == "conditional" ? "Conditional" : "Computed");
                    builder.CloseElement();
                    builder.AddMarkupContent(67, "\n");
                    builder.OpenElement(68, "td");
                    builder.AddContent(69, field.DisplayName);
                    builder.CloseElement();
                    builder.AddMarkupContent(70, "\n");
                    builder.OpenElement(71, "td");
                    // A conditional row reads, for example, "IF Category = 'Labour' THEN Cost",
                    // where Cost is Field A resolved to a display name.
                    if (field.FieldType == "conditional")
                    {
                        builder.OpenElement(72, "span");
                        builder.AddContent(73, "IF ");
                        builder.AddContent(74, field.ConditionField);
                        builder.AddContent(75, " = '");
                        builder.AddContent(76, field.ConditionValue);
                        builder.AddContent(77, "' THEN ");
                        // A measure operand shows the measure's display name; a column operand
                        // shows a computed field's display name when the alias matches, otherwise
                        // the raw column name.
                        builder.AddContent(78, ResolveOperandDisplay(field.FieldAType, field.FieldA, field.FieldAMeasureKey));
                        builder.CloseElement();
                    }
                    else
                    {
                        // Maps stored operators to display glyphs, e.g. "*" shows as "×"; any
                        // other stored value is shown unchanged.
                        var operatorSymbol = field.Operator switch
                        {
                            "*" => "×",
                            "/" => "÷",
                            "+" => "+",
                            "-" => "-",
                            _ => field.Operator
                        };
                        // A fixed value is shown as typed with a suffix, e.g. "1.5 (fixed)"; a
                        // measure goes through the measure lookup; anything else is treated as a
                        // column or computed-field alias.
                        var rightOperand = field.FieldBType switch
                        {
                            "fixed" => field.FieldB + " (fixed)",
                            "measure" => ResolveOperandDisplay("measure", field.FieldB, field.FieldBMeasureKey),
                            _ => ResolveDisplayName(field.FieldB)
                        };
                        builder.OpenElement(79, "span");
                        builder.AddContent(80, ResolveOperandDisplay(field.FieldAType, field.FieldA, field.FieldAMeasureKey));
                        builder.AddContent(81, " ");
                        builder.AddContent(82, operatorSymbol);
                        builder.AddContent(83, " ");
                        builder.AddContent(84, rightOperand);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(85, "\n");
                    builder.OpenElement(86, "td");
                    builder.OpenElement(87, "button");
                    builder.AddAttribute(88, "class", "admin-btn-small");
                    builder.AddAttribute(89, "data-tooltip", TooltipTextSvc.Get("LCF_EditField"));
                    // Opens the form on a copy of this row, not on the row itself.
                    builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditField(field)));
                    builder.AddContent(91, "Edit");
                    builder.CloseElement();
                    builder.AddMarkupContent(92, "\n");
                    builder.OpenElement(93, "button");
                    builder.AddAttribute(94, "class", "admin-btn-small admin-btn-danger");
                    builder.AddAttribute(95, "data-tooltip", TooltipTextSvc.Get("LCF_DeleteField"));
                    // Starts the two-step delete: usage check first, then the block or the
                    // confirmation dialog.
                    builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteField(field)));
                    builder.AddContent(97, "Delete");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Arithmetic field form
            if (showForm && editingField.FieldType == "arithmetic")
            {
                builder.OpenElement(98, "div");
                builder.AddAttribute(99, "class", "admin-modal-backdrop");
                builder.OpenElement(100, "div");
                builder.AddAttribute(101, "class", "admin-modal");
                builder.OpenElement(102, "h3");
                // A ComputedFieldKey of 0 marks a field not yet saved, which picks the "Add"
                // heading.
                builder.AddContent(103, editingField.ComputedFieldKey == 0 ? "Add Computed Field" : "Edit Computed Field");
                builder.CloseElement();

                // The error block only appears after a failed SaveField and disappears once a new
                // form opens or validation passes.
                if (!string.IsNullOrEmpty(formError))
                {
                    builder.OpenElement(104, "div");
                    builder.AddAttribute(105, "class", "login-error");
                    builder.AddContent(106, formError);
                    builder.CloseElement();
                }

                builder.OpenElement(107, "div");
                builder.AddAttribute(108, "class", "login-field");
                builder.AddMarkupContent(109, "<label>Display Name</label>\n");
                builder.OpenElement(110, "input");
                builder.AddAttribute(111, "type", "text");
                builder.AddAttribute(112, "placeholder", "e.g. Total Value");
                builder.AddAttribute(113, "value", BindConverter.FormatValue(editingField.DisplayName));
                // Standard two-way binding: the change event writes DisplayName, and
                // SetUpdatesAttributeName tells Blazor the element itself updates the value
                // attribute.
                builder.AddAttribute(114, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingField.DisplayName = value, editingField.DisplayName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(115, "\n");

                builder.OpenElement(116, "div");
                builder.AddAttribute(117, "class", "login-field");
                builder.AddMarkupContent(118, "<label>Field A <span class=\"field-hint\">(left-hand operand)</span></label>\n");
                builder.OpenElement(119, "select");
                // One dropdown covers both Field A shapes, so its value is composed from
                // FieldAType and either FieldA or FieldAMeasureKey, and a custom handler splits
                // the choice back apart.
                builder.AddAttribute(120, "value", ComposeFieldASelectValue());
                builder.AddAttribute(121, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFieldAChanged));
                builder.OpenElement(122, "option");
                // Placeholder with an empty value; choosing it sends "" to OnFieldAChanged, which
                // leaves FieldA empty so SaveField reports Field A as missing.
                builder.AddAttribute(123, "value");
                builder.AddContent(124, "-- Select --");
                builder.CloseElement();
                if (numericColumns.Count > 0)
                {
                    builder.OpenElement(125, "optgroup");
                    builder.AddAttribute(126, "label", "Table Columns");
                    foreach (var column in numericColumns)
                    {
                        builder.OpenElement(127, "option");
                        // The "col:" prefix lets OnFieldAChanged tell column choices from measure
                        // choices in the same dropdown.
                        builder.AddAttribute(128, "value", "col:" + column.ColumnName);
                        builder.AddContent(129, column.ColumnName);
                        builder.AddContent(130, " (");
                        builder.AddContent(131, column.DataType);
                        builder.AddContent(132, ")");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                // Excludes the field being edited, so a field cannot be picked as its own operand,
                // and any field that needs measure resolution.
                var otherFieldsA = OtherComputedFields();
                if (otherFieldsA.Count > 0)
                {
                    builder.OpenElement(133, "optgroup");
                    builder.AddAttribute(134, "label", "Computed Fields");
                    foreach (var other in otherFieldsA)
                    {
                        builder.OpenElement(135, "option");
                        // The option value is the other field's alias, so the stored operand is
                        // the alias and the list resolves it back to a display name.
                        builder.AddAttribute(136, "value", "col:" + other.FieldAlias);
                        builder.AddContent(137, other.DisplayName);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                if (availableMeasures.Count > 0)
                {
                    builder.OpenElement(138, "optgroup");
                    builder.AddAttribute(139, "label", "Measures");
                    foreach (var measure in availableMeasures)
                    {
                        builder.OpenElement(140, "option");
                        // Carries the measure key after a "measure:" prefix, e.g. "measure:42",
                        // which OnFieldAChanged parses back into FieldAMeasureKey.
                        builder.AddAttribute(141, "value", $"measure:{measure.MeasureKey}");
                        builder.AddContent(142, measure.DisplayName);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(143, "\n");

                builder.OpenElement(144, "div");
                builder.AddAttribute(145, "class", "login-field");
                builder.AddMarkupContent(146, "<label>Operator</label>\n");
                builder.OpenElement(147, "select");
                // Bound directly to Operator; the four option values match the symbols the list
                // maps to glyphs, and new fields default to "*", the first option.
                builder.AddAttribute(148, "value", BindConverter.FormatValue(editingField.Operator));
                builder.AddAttribute(149, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingField.Operator = value, editingField.Operator));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(150, "option");
                builder.AddAttribute(151, "value", "*");
                builder.AddMarkupContent(152, "× Multiply");
                builder.CloseElement();
                builder.AddMarkupContent(153, "\n");
                builder.OpenElement(154, "option");
                builder.AddAttribute(155, "value", "/");
                builder.AddMarkupContent(156, "÷ Divide (A ÷ B)");
                builder.CloseElement();
                builder.AddMarkupContent(157, "\n");
                builder.OpenElement(158, "option");
                builder.AddAttribute(159, "value", "+");
                builder.AddContent(160, "+ Add");
                builder.CloseElement();
                builder.AddMarkupContent(161, "\n");
                builder.OpenElement(162, "option");
                builder.AddAttribute(163, "value", "-");
                builder.AddMarkupContent(164, "- Subtract (A − B)");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(165, "\n");

                builder.OpenElement(166, "div");
                builder.AddAttribute(167, "class", "login-field");
                builder.AddMarkupContent(168, "<label>Right-hand side</label>\n");
                builder.OpenElement(169, "select");
                // Chooses how Field B is given; the change handler clears the previous Field B
                // value so it cannot carry over into the new kind.
                builder.AddAttribute(170, "value", editingField.FieldBType);
                builder.AddAttribute(171, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFieldBTypeChanged));
                builder.OpenElement(172, "option");
                builder.AddAttribute(173, "value", "column");
                builder.AddContent(174, "Column or computed field");
                builder.CloseElement();
                builder.AddMarkupContent(175, "\n");
                builder.OpenElement(176, "option");
                builder.AddAttribute(177, "value", "fixed");
                builder.AddContent(178, "Fixed numeric value");
                builder.CloseElement();
                builder.AddMarkupContent(179, "\n");
                builder.OpenElement(180, "option");
                builder.AddAttribute(181, "value", "measure");
                builder.AddContent(182, "Measure");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Only "column" and "measure" get their own inputs; any other FieldBType falls
                // through to the fixed-value text box.
                if (editingField.FieldBType == "column")
                {
                    builder.OpenElement(183, "div");
                    builder.AddAttribute(184, "class", "login-field");
                    builder.AddMarkupContent(185, "<label>Field B <span class=\"field-hint\">(right-hand operand)</span></label>\n");
                    builder.OpenElement(186, "select");
                    // Unlike Field A, this dropdown stores its value straight into FieldB, so its
                    // options carry no "col:" prefix.
                    builder.AddAttribute(187, "value", BindConverter.FormatValue(editingField.FieldB));
                    builder.AddAttribute(188, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingField.FieldB = value, editingField.FieldB));
                    builder.SetUpdatesAttributeName("value");
                    builder.OpenElement(189, "option");
                    builder.AddAttribute(190, "value");
                    builder.AddContent(191, "-- Select --");
                    builder.CloseElement();
                    if (numericColumns.Count > 0)
                    {
                        builder.OpenElement(192, "optgroup");
                        builder.AddAttribute(193, "label", "Table Columns");
                        foreach (var column in numericColumns)
                        {
                            builder.OpenElement(194, "option");
                            builder.AddAttribute(195, "value", column.ColumnName);
                            builder.AddContent(196, column.ColumnName);
                            builder.AddContent(197, " (");
                            builder.AddContent(198, column.DataType);
                            builder.AddContent(199, ")");
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    // Built separately from the Field A list, but with the same filter, so the
                    // same fields are offered on both sides.
                    var otherFieldsB = OtherComputedFields();
                    if (otherFieldsB.Count > 0)
                    {
                        builder.OpenElement(200, "optgroup");
                        builder.AddAttribute(201, "label", "Computed Fields");
                        foreach (var other in otherFieldsB)
                        {
                            builder.OpenElement(202, "option");
                            builder.AddAttribute(203, "value", other.FieldAlias);
                            builder.AddContent(204, other.DisplayName);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else if (editingField.FieldBType == "measure")
                {
                    builder.OpenElement(205, "div");
                    builder.AddAttribute(206, "class", "login-field");
                    builder.AddMarkupContent(207, "<label>Field B <span class=\"field-hint\">(measure)</span></label>\n");
                    builder.OpenElement(208, "select");
                    // The selected measure key as text, or "" to select the placeholder while no
                    // measure is chosen.
                    builder.AddAttribute(209, "value", editingField.FieldBMeasureKey?.ToString() ?? "");
                    builder.AddAttribute(210, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFieldBMeasureChanged));
                    builder.OpenElement(211, "option");
                    builder.AddAttribute(212, "value");
                    builder.AddContent(213, "-- Select --");
                    builder.CloseElement();
                    foreach (var measure in availableMeasures)
                    {
                        builder.OpenElement(214, "option");
                        // The option value is the bare measure key, which OnFieldBMeasureChanged
                        // parses as an integer.
                        builder.AddAttribute(215, "value", measure.MeasureKey);
                        builder.AddContent(216, measure.DisplayName);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    // Free-text fixed value; nothing is parsed here, and SaveField checks that it
                    // is a number before saving.
                    builder.OpenElement(217, "div");
                    builder.AddAttribute(218, "class", "login-field");
                    builder.AddMarkupContent(219, "<label>Fixed Value <span class=\"field-hint\">(numeric, e.g. 100 or 1.5)</span></label>\n");
                    builder.OpenElement(220, "input");
                    builder.AddAttribute(221, "type", "text");
                    builder.AddAttribute(222, "placeholder", "e.g. 100");
                    builder.AddAttribute(223, "value", BindConverter.FormatValue(editingField.FieldB));
                    // The text is stored as typed; SaveField only checks that it parses and never
                    // rewrites it.
                    builder.AddAttribute(224, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingField.FieldB = value, editingField.FieldB));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(225, "div");
                builder.AddAttribute(226, "class", "login-field");
                builder.AddMarkupContent(227, "<label>Display Order</label>\n");
                builder.OpenElement(228, "input");
                builder.AddAttribute(229, "type", "number");
                builder.AddAttribute(230, "min", "1");
                // Formatted and parsed with the invariant culture so the number does not depend on
                // the browser's locale; the min attribute is only a browser-side hint.
                builder.AddAttribute(231, "value", BindConverter.FormatValue(editingField.FieldOrder, CultureInfo.InvariantCulture));
                builder.AddAttribute(232, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => editingField.FieldOrder = value, editingField.FieldOrder, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(233, "\n");

                builder.OpenElement(234, "div");
                builder.AddAttribute(235, "class", "admin-modal-actions");
                builder.OpenElement(236, "button");
                builder.AddAttribute(237, "class", "admin-btn");
                builder.AddAttribute(238, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveField));
                // Blazor renders the disabled attribute only while isSaving is true, which stops a
                // second click while a save is in flight.
                builder.AddAttribute(239, "disabled", isSaving);
                builder.AddContent(240, isSaving ? "Saving..." : "Save");
                builder.CloseElement();
                builder.AddMarkupContent(241, "\n");
                builder.OpenElement(242, "button");
                builder.AddAttribute(243, "class", "admin-btn-secondary");
                builder.AddAttribute(244, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelForm));
                builder.AddContent(245, "Cancel");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Conditional field form
            if (showForm && editingField.FieldType == "conditional")
            {
                builder.OpenElement(246, "div");
                builder.AddAttribute(247, "class", "admin-modal-backdrop");
                builder.OpenElement(248, "div");
                builder.AddAttribute(249, "class", "admin-modal");
                builder.OpenElement(250, "h3");
                // Same rule as the arithmetic form: key 0 means the field has not been saved yet.
                builder.AddContent(251, editingField.ComputedFieldKey == 0 ? "Add Conditional Field" : "Edit Conditional Field");
                builder.CloseElement();

                if (!string.IsNullOrEmpty(formError))
                {
                    builder.OpenElement(252, "div");
                    builder.AddAttribute(253, "class", "login-error");
                    builder.AddContent(254, formError);
                    builder.CloseElement();
                }

                builder.OpenElement(255, "div");
                builder.AddAttribute(256, "class", "login-field");
                builder.AddMarkupContent(257, "<label>Display Name</label>\n");
                builder.OpenElement(258, "input");
                builder.AddAttribute(259, "type", "text");
                builder.AddAttribute(260, "placeholder", "e.g. Labour Cost");
                builder.AddAttribute(261, "value", BindConverter.FormatValue(editingField.DisplayName));
                builder.AddAttribute(262, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingField.DisplayName = value, editingField.DisplayName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(263, "\n");

                builder.OpenElement(264, "div");
                builder.AddAttribute(265, "class", "login-field");
                builder.AddMarkupContent(266, "<label>Condition Field <span class=\"field-hint\">(the column whose value is tested)</span></label>\n");
                builder.OpenElement(267, "select");
                // Not a binder: OnConditionFieldChanged also clears the chosen value and fetches
                // the new column's distinct values.
                builder.AddAttribute(268, "value", editingField.ConditionField);
                builder.AddAttribute(269, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnConditionFieldChanged));
                builder.OpenElement(270, "option");
                builder.AddAttribute(271, "value");
                builder.AddContent(272, "-- Select --");
                builder.CloseElement();
                // All columns are offered, not just numeric ones, because the condition compares a
                // column to a value.
                foreach (var column in allColumns)
                {
                    builder.OpenElement(273, "option");
                    builder.AddAttribute(274, "value", column.ColumnName);
                    builder.AddContent(275, column.ColumnName);
                    builder.AddContent(276, " (");
                    builder.AddContent(277, column.DataType);
                    builder.AddContent(278, ")");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(279, "\n");

                builder.OpenElement(280, "div");
                builder.AddAttribute(281, "class", "login-field");
                builder.AddMarkupContent(282, "<label>Condition Value <span class=\"field-hint\">(return the value field when this matches)</span></label>");
                // Four states in order: values loading, no condition field yet, no values found (a
                // free-text box), or a dropdown of the distinct values.
                if (isLoadingConditionValues)
                {
                    builder.AddMarkupContent(283, "<p style=\"font-size:0.85rem;color:var(--clr-text-2);\">Loading values...</p>");
                }
                else if (string.IsNullOrEmpty(editingField.ConditionField))
                {
                    builder.AddMarkupContent(284, "<p style=\"font-size:0.85rem;color:var(--clr-text-2);\">Select a condition field first.</p>");
                }
                else if (conditionValues.Count == 0)
                {
                    // Reached when the lookup returned nothing or was skipped because dsKey is 0,
                    // so the value can still be typed by hand.
                    builder.OpenElement(285, "input");
                    builder.AddAttribute(286, "type", "text");
                    builder.AddAttribute(287, "placeholder", "No values found — enter manually");
                    builder.AddAttribute(288, "value", BindConverter.FormatValue(editingField.ConditionValue));
                    builder.AddAttribute(289, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingField.ConditionValue = value, editingField.ConditionValue));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                }
                else
                {
                    // The selected value is stored as the option's text, so the saved condition
                    // value is exactly the string the data source returned.
                    builder.OpenElement(290, "select");
                    builder.AddAttribute(291, "value", BindConverter.FormatValue(editingField.ConditionValue));
                    builder.AddAttribute(292, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingField.ConditionValue = value, editingField.ConditionValue));
                    builder.SetUpdatesAttributeName("value");
                    builder.OpenElement(293, "option");
                    builder.AddAttribute(294, "value");
                    builder.AddContent(295, "-- Select --");
                    builder.CloseElement();
                    foreach (var conditionValue in conditionValues)
                    {
                        builder.OpenElement(296, "option");
                        builder.AddAttribute(297, "value", conditionValue);
                        builder.AddContent(298, conditionValue);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(299, "\n");

                builder.OpenElement(300, "div");
                builder.AddAttribute(301, "class", "login-field");
                builder.AddMarkupContent(302, "<label>Field A <span class=\"field-hint\">(the numeric field to sum when the condition matches)</span></label>\n");
                builder.OpenElement(303, "select");
                // Same composed value and handler as the arithmetic form's Field A, so both kinds
                // store Field A the same way.
                builder.AddAttribute(304, "value", ComposeFieldASelectValue());
                builder.AddAttribute(305, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFieldAChanged));
                builder.OpenElement(306, "option");
                builder.AddAttribute(307, "value");
                builder.AddContent(308, "-- Select --");
                builder.CloseElement();
                if (numericColumns.Count > 0)
                {
                    builder.OpenElement(309, "optgroup");
                    builder.AddAttribute(310, "label", "Table Columns");
                    foreach (var column in numericColumns)
                    {
                        builder.OpenElement(311, "option");
                        builder.AddAttribute(312, "value", "col:" + column.ColumnName);
                        builder.AddContent(313, column.ColumnName);
                        builder.AddContent(314, " (");
                        builder.AddContent(315, column.DataType);
                        builder.AddContent(316, ")");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                // Same filtering as in the arithmetic form; the field being edited is never
                // offered as its own operand.
                var otherFields = OtherComputedFields();
                if (otherFields.Count > 0)
                {
                    builder.OpenElement(317, "optgroup");
                    builder.AddAttribute(318, "label", "Computed Fields");
                    foreach (var other in otherFields)
                    {
                        builder.OpenElement(319, "option");
                        builder.AddAttribute(320, "value", "col:" + other.FieldAlias);
                        builder.AddContent(321, other.DisplayName);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                if (availableMeasures.Count > 0)
                {
                    builder.OpenElement(322, "optgroup");
                    builder.AddAttribute(323, "label", "Measures");
                    foreach (var measure in availableMeasures)
                    {
                        builder.OpenElement(324, "option");
                        builder.AddAttribute(325, "value", $"measure:{measure.MeasureKey}");
                        builder.AddContent(326, measure.DisplayName);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(327, "\n");

                builder.OpenElement(328, "div");
                builder.AddAttribute(329, "class", "login-field");
                builder.AddMarkupContent(330, "<label>Display Order</label>\n");
                builder.OpenElement(331, "input");
                builder.AddAttribute(332, "type", "number");
                builder.AddAttribute(333, "min", "1");
                // Same invariant-culture order binding as in the arithmetic form.
                builder.AddAttribute(334, "value", BindConverter.FormatValue(editingField.FieldOrder, CultureInfo.InvariantCulture));
                builder.AddAttribute(335, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => editingField.FieldOrder = value, editingField.FieldOrder, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(336, "\n");

                builder.OpenElement(337, "div");
                builder.AddAttribute(338, "class", "admin-modal-actions");
                builder.OpenElement(339, "button");
                builder.AddAttribute(340, "class", "admin-btn");
                // Both forms share SaveField, which branches on FieldType to decide what to
                // validate.
                builder.AddAttribute(341, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveField));
                builder.AddAttribute(342, "disabled", isSaving);
                builder.AddContent(343, isSaving ? "Saving..." : "Save");
                builder.CloseElement();
                builder.AddMarkupContent(344, "\n");
                builder.OpenElement(345, "button");
                builder.AddAttribute(346, "class", "admin-btn-secondary");
                builder.AddAttribute(347, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelForm));
                builder.AddContent(348, "Cancel");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Delete blocked because the field is still referenced
            if (showDeleteBlocked && deleteUsage is not null)
            {
                builder.OpenElement(349, "div");
                builder.AddAttribute(350, "class", "admin-modal-backdrop");
                builder.OpenElement(351, "div");
                builder.AddAttribute(352, "class", "admin-modal");
                builder.AddMarkupContent(353, "<h3>Cannot Delete</h3>\n");
                builder.OpenElement(354, "p");
                builder.OpenElement(355, "strong");
                // Null-conditional so the dialog still renders if deletingField has been cleared.
                builder.AddContent(356, deletingField?.DisplayName);
                builder.CloseElement();
                builder.AddContent(357, " is still referenced and cannot be deleted.");
                builder.CloseElement();
                // Each dependent list is shown only when it has entries; both come from
                // GetComputedFieldUsagesAsync.
                if (deleteUsage.DependentComputedFields.Count > 0)
                {
                    builder.AddMarkupContent(358, "<p style=\"margin-top:0.75rem;\"><strong>Used by computed fields:</strong></p>\n");
                    builder.OpenElement(359, "ul");
                    builder.AddAttribute(360, "style", "margin:0.25rem 0 0.75rem 1.25rem;");
                    foreach (var dependentField in deleteUsage.DependentComputedFields)
                    {
                        builder.OpenElement(361, "li");
                        builder.AddContent(362, dependentField);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                if (deleteUsage.DependentMeasures.Count > 0)
                {
                    builder.AddMarkupContent(363, "<p style=\"margin-top:0.75rem;\"><strong>Used by template measures:</strong></p>\n");
                    builder.OpenElement(364, "ul");
                    builder.AddAttribute(365, "style", "margin:0.25rem 0 0.75rem 1.25rem;");
                    foreach (var dependentMeasure in deleteUsage.DependentMeasures)
                    {
                        builder.OpenElement(366, "li");
                        builder.AddContent(367, dependentMeasure);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.AddMarkupContent(368, "<p style=\"margin-top:0.5rem;\">Remove or update those references first, then delete this field.</p>\n");
                builder.OpenElement(369, "div");
                builder.AddAttribute(370, "class", "admin-modal-actions");
                builder.OpenElement(371, "button");
                builder.AddAttribute(372, "class", "admin-btn-secondary");
                // Only hides the dialog; deletingField and deleteUsage keep their values until the
                // next Delete click replaces them.
                builder.AddAttribute(373, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showDeleteBlocked = false));
                builder.AddContent(374, "Close");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Delete confirmation
            if (showDeleteConfirm)
            {
                builder.OpenElement(375, "div");
                builder.AddAttribute(376, "class", "admin-modal-backdrop");
                builder.OpenElement(377, "div");
                builder.AddAttribute(378, "class", "admin-modal");
                builder.AddMarkupContent(379, "<h3>Confirm Delete</h3>\n");
                builder.OpenElement(380, "p");
                builder.AddContent(381, "Delete computed field ");
                builder.OpenElement(382, "strong");
                builder.AddContent(383, deletingField?.DisplayName);
                builder.CloseElement();
                builder.AddContent(384, "?");
                builder.CloseElement();
                // Shows why the delete was refused while the dialog stays open, for example in
                // read-only mode.
                if (!string.IsNullOrEmpty(deleteError))
                {
                    builder.OpenElement(385, "div");
                    builder.AddAttribute(386, "class", "login-error");
                    builder.AddContent(387, deleteError);
                    builder.CloseElement();
                }
                builder.OpenElement(388, "div");
                builder.AddAttribute(389, "class", "admin-modal-actions");
                builder.OpenElement(390, "button");
                builder.AddAttribute(391, "class", "admin-btn admin-btn-danger");
                builder.AddAttribute(392, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
                builder.AddContent(393, "Delete");
                builder.CloseElement();
                builder.AddMarkupContent(394, "\n");
                builder.OpenElement(395, "button");
                builder.AddAttribute(396, "class", "admin-btn-secondary");
                // Closes without deleting; deleteError is reset the next time DeleteField opens
                // the dialog.
                builder.AddAttribute(397, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showDeleteConfirm = false));
                builder.AddContent(398, "Cancel");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Closes the admin-container opened near the top; every modal above is nested inside
            // it.
            builder.CloseElement();
        }

        /// <summary>
        /// Loads everything the page and its forms need, then clears isLoading. The order matters:
        /// dsKey, schemaName and tableName must be set before any column or distinct-value lookup
        /// uses them.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Awaited first so the tooltip keys used during rendering can resolve.
            await TooltipTextSvc.EnsureLoadedAsync();

            // A missing level leaves dsKey, schemaName and tableName at their defaults, so no
            // columns load and the operand dropdowns offer only computed fields and measures.
            var level = await ConfigService.GetTemplateLevelAsync(LevelKey);
            levelName = level?.DisplayName ?? "Unknown Level";

            if (level is not null)
            {
                // Looked up separately from the level itself; a result of 0 or less skips the
                // column lookup below.
                dsKey = await ConfigService.GetDataSourceKeyForLevelAsync(LevelKey);
                schemaName = level.SchemaName;
                tableName = level.TableName;

                if (dsKey > 0)
                {
                    allColumns = await SchemaService.GetColumnsAsync(dsKey, schemaName, tableName);
                    // Matches the whole data type string against NumericTypes ignoring case, so
                    // "INT" and "int" match while any other spelling of a type does not.
                    numericColumns = allColumns.Where(c => NumericTypes.Contains(c.DataType)).ToList();
                }
            }

            // Loaded whether or not the level was found, so the list can still show stored fields.
            computedFields = await ConfigService.GetLevelComputedFieldsAsync(LevelKey);

            // Build the list of template measures available as input sources for any computed field being built here.
            // A measure is only usable (and arithmetic/conditional output's safe to send back down to the database
            // for aggregation) when it belongs to this level or a level below it — a parent-level measure can't be
            // aggregated at a finer level without inventing new totals the user never defined.
            var templateLevels = await ConfigService.GetTemplateLevelsAsync(TemplateKey);
            // Maps each level of the template to its LevelOrder; ToDictionary throws if two levels
            // share a LevelKey.
            var levelOrderByKey = templateLevels.ToDictionary(l => l.LevelKey, l => l.LevelOrder);
            // Falls back to 0 when this level is not in the template, and then every measure from
            // a known level passes the filter below.
            int currentOrder = levelOrderByKey.TryGetValue(LevelKey, out var co) ? co : 0;

            var allTemplateMeasures = await ConfigService.GetTemplateMeasuresAsync(TemplateKey);
            // Keeps measures whose source level order is at least the current one and drops
            // measures from levels not in the template. For example, at order 2 a measure from
            // order 3 is kept and one from order 1 is dropped. The result is sorted by display
            // name for the dropdowns.
            availableMeasures = allTemplateMeasures
                .Where(m => levelOrderByKey.TryGetValue(m.SourceLevelKey, out var so) && so >= currentOrder)
                .OrderBy(m => m.DisplayName)
                .ToList();

            // Set last, so the list switches from "Loading..." only after fields and measures are
            // all in place.
            isLoading = false;
        }

        // Returns all computed fields for this level except the one currently being edited and those that require measure resolution
        private List<ConfigLevelComputedField> OtherComputedFields() =>
            computedFields.Where(f => f.ComputedFieldKey != editingField.ComputedFieldKey && !f.RequiresMeasureResolution).ToList();

        // Resolves a stored operand value to a friendly display name — looks up the alias in computedFields
        // for "column" operands, or the measure's display name (from availableMeasures) for "measure"
        // operands. Raw column names are passed through unchanged.
        private string ResolveOperandDisplay(string operandType, string operandValue, int? measureKey)
        {
            // A measure operand is resolved by key against the filtered availableMeasures, not by
            // the stored text.
            if (operandType == "measure")
                return availableMeasures.FirstOrDefault(m => m.MeasureKey == measureKey)?.DisplayName ?? "(measure)";
            return ResolveDisplayName(operandValue);
        }

        // Single Field A dropdown value: "col:Name" for a raw column / computed field, or
        // "measure:1234" for a template measure. Stored separately in FieldAType + either Field A or
        // FieldAMeasureKey depending on which branch is chosen.
        private string ComposeFieldASelectValue() =>
            editingField.FieldAType == "measure"
                ? $"measure:{editingField.FieldAMeasureKey}"
                : $"col:{editingField.FieldA}";

        /// <summary>
        /// Splits the combined Field A dropdown value back into FieldAType plus either
        /// FieldAMeasureKey or FieldA, clearing the other so only one representation is ever set.
        /// </summary>
        private void OnFieldAChanged(ChangeEventArgs e)
        {
            var raw = e.Value?.ToString() ?? "";
            // Ordinal comparison, because the prefixes are fixed tokens produced by this page's
            // own option values.
            if (raw.StartsWith("measure:", StringComparison.Ordinal))
            {
                editingField.FieldAType = "measure";
                // Skips the eight characters of "measure:"; text that is not an integer leaves the
                // key null, which SaveField reports as a missing Field A.
                editingField.FieldAMeasureKey = int.TryParse(raw[8..], out var mk) ? mk : null;
                // Cleared so a column name left over from an earlier choice is not stored
                // alongside the measure key.
                editingField.FieldA = "";
            }
            else
            {
                editingField.FieldAType = "column";
                // Strips the four-character "col:" prefix; the empty placeholder, or any value
                // without the prefix, leaves FieldA empty.
                editingField.FieldA = raw.StartsWith("col:", StringComparison.Ordinal) ? raw[4..] : "";
                editingField.FieldAMeasureKey = null;
            }
        }

        /// <summary>
        /// Switching the right-hand side kind clears FieldB and FieldBMeasureKey. Otherwise a
        /// column name kept in FieldB would be checked as a fixed number, or a stale measure key
        /// would ride along with a column choice.
        /// </summary>
        private void OnFieldBTypeChanged(ChangeEventArgs e)
        {
            // A null value falls back to "column", the first option of the kind dropdown.
            editingField.FieldBType = e.Value?.ToString() ?? "column";
            editingField.FieldB = "";
            editingField.FieldBMeasureKey = null;
        }

        private void OnFieldBMeasureChanged(ChangeEventArgs e)
        {
            // The placeholder's empty value does not parse, so it sets the key back to null, and
            // SaveField then asks for Field B.
            editingField.FieldBMeasureKey = int.TryParse(e.Value?.ToString(), out var v) ? v : null;
            // FieldB is cleared because a measure operand is identified only by its key.
            editingField.FieldB = "";
        }

        /// <summary>
        /// Turns a stored alias into the matching computed field's display name, comparing without
        /// regard to case; a value with no match, such as a raw column name, is returned unchanged.
        /// </summary>
        private string ResolveDisplayName(string fieldValue)
        {
            var match = computedFields.FirstOrDefault(f =>
                string.Equals(f.FieldAlias, fieldValue, StringComparison.OrdinalIgnoreCase));
            return match is not null ? match.DisplayName : fieldValue;
        }

        /// <summary>
        /// Starts a new arithmetic field and opens its form. The alias is generated now, so it
        /// exists before the first save, and the order defaults to one past the current count, e.g.
        /// 4 when three fields exist.
        /// </summary>
        private void AddNewArithmetic()
        {
            editingField = new ConfigLevelComputedField
            {
                LevelKey = LevelKey,
                FieldAlias = ComputedFieldAliasHelper.Generate(),
                FieldType = "arithmetic",
                Operator = "*",
                FieldBType = "column",
                FieldOrder = computedFields.Count + 1
            };
            // Cleared so values fetched for an earlier conditional field are not shown.
            conditionValues = new List<string>();
            formError = "";
            showForm = true;
        }

        /// <summary>
        /// Starts a new conditional field and opens its form. Operator and FieldBType are set as
        /// for arithmetic fields; the conditional form shows neither, so they keep these values
        /// when saved.
        /// </summary>
        private void AddNewConditional()
        {
            editingField = new ConfigLevelComputedField
            {
                LevelKey = LevelKey,
                FieldAlias = ComputedFieldAliasHelper.Generate(),
                FieldType = "conditional",
                Operator = "*",
                FieldBType = "column",
                FieldB = "",
                FieldOrder = computedFields.Count + 1
            };
            conditionValues = new List<string>();
            formError = "";
            showForm = true;
        }

        /// <summary>
        /// Stores the chosen condition column and resets the chosen value, since an old value may
        /// not exist in the new column, then fetches that column's distinct values.
        /// </summary>
        private async Task OnConditionFieldChanged(ChangeEventArgs e)
        {
            editingField.ConditionField = e.Value?.ToString() ?? string.Empty;
            editingField.ConditionValue = string.Empty;
            conditionValues = new List<string>();
            // With no column chosen the form asks for one first; with dsKey 0 the empty list makes
            // the form fall back to a free-text box.
            if (!string.IsNullOrEmpty(editingField.ConditionField) && dsKey > 0)
            {
                isLoadingConditionValues = true;
                // Forces a render before the await so "Loading values..." appears while the lookup
                // runs.
                StateHasChanged();
                conditionValues = await SchemaService.GetDistinctValuesAsync(
                    dsKey, schemaName, tableName, editingField.ConditionField);
                // No explicit StateHasChanged here: Blazor renders again on its own when an
                // awaited event handler completes.
                isLoadingConditionValues = false;
            }
        }

        /// <summary>
        /// Copies every editable property of the row into a new working object, so Cancel leaves
        /// the listed row untouched and Save goes through the usual reload.
        /// </summary>
        private void EditField(ConfigLevelComputedField field)
        {
            editingField = new ConfigLevelComputedField
            {
                ComputedFieldKey = field.ComputedFieldKey,
                LevelKey = field.LevelKey,
                FieldAlias = field.FieldAlias,
                DisplayName = field.DisplayName,
                FieldA = field.FieldA,
                FieldAType = field.FieldAType,
                FieldAMeasureKey = field.FieldAMeasureKey,
                Operator = field.Operator,
                FieldBType = field.FieldBType,
                FieldB = field.FieldB,
                FieldBMeasureKey = field.FieldBMeasureKey,
                FieldOrder = field.FieldOrder,
                FieldType = field.FieldType,
                ConditionField = field.ConditionField,
                ConditionValue = field.ConditionValue
            };
            // Any values from a previous form are dropped; for conditional fields the load below
            // refills them.
            conditionValues = new List<string>();
            formError = "";
            showForm = true;

            // Pre-load condition values for the existing condition field
            if (field.FieldType == "conditional" && !string.IsNullOrEmpty(field.ConditionField) && dsKey > 0)
                _ = LoadConditionValuesForEditAsync(field.ConditionField);
        }

        /// <summary>
        /// Loads the distinct values for an existing field's condition column. It calls
        /// StateHasChanged itself before and after, because it runs outside the event pipeline that
        /// would otherwise trigger a render.
        /// </summary>
        private async Task LoadConditionValuesForEditAsync(string conditionField)
        {
            isLoadingConditionValues = true;
            StateHasChanged();
            conditionValues = await SchemaService.GetDistinctValuesAsync(dsKey, schemaName, tableName, conditionField);
            isLoadingConditionValues = false;
            StateHasChanged();
        }

        /// <summary>
        /// First step of deletion: records the row, then either opens the blocked dialog when the
        /// field is referenced or the confirmation dialog when it is not.
        /// </summary>
        private async Task DeleteField(ConfigLevelComputedField field)
        {
            deletingField = field;

            // Fields without a stored key skip the usage check and go straight to confirmation.
            if (field.ComputedFieldKey > 0)
            {
                deleteUsage = await ConfigService.GetComputedFieldUsagesAsync(field.ComputedFieldKey);
                // An in-use field stops here, so the confirmation dialog never opens for it.
                if (deleteUsage.IsInUse)
                {
                    showDeleteBlocked = true;
                    return;
                }
            }

            // Cleared so an earlier refusal message does not reappear in the new dialog.
            deleteError = "";
            showDeleteConfirm = true;
        }

        /// <summary>
        /// Second step of deletion. It refuses in read-only mode and keeps the dialog open with a
        /// message; otherwise it deletes, reloads the list and closes the dialog.
        /// </summary>
        private async Task ConfirmDelete()
        {
            if (AuthState.IsDesignerReadOnly)
            {
                deleteError = "Read-only mode is enabled — changes cannot be saved.";
                return;
            }

            // With no row recorded, the dialog simply closes.
            if (deletingField is not null)
            {
                await ConfigService.DeleteLevelComputedFieldAsync(deletingField.ComputedFieldKey);
                // Reloaded from ConfigService rather than removing the row locally, so the list
                // matches what is stored.
                computedFields = await ConfigService.GetLevelComputedFieldsAsync(LevelKey);
            }
            showDeleteConfirm = false;
        }

        /// <summary>
        /// Validates the working copy, stopping at the first problem with a message in formError
        /// and the form left open, then saves, reloads the list and closes the form.
        /// </summary>
        private async Task SaveField()
        {
            if (AuthState.IsDesignerReadOnly)
            {
                formError = "Read-only mode is enabled — changes cannot be saved.";
                return;
            }

            // Whitespace-only names count as empty.
            if (string.IsNullOrWhiteSpace(editingField.DisplayName))
            {
                formError = "Please enter a display name.";
                return;
            }

            // Computed once for both field kinds: a measure operand needs a key, a column operand
            // needs a non-blank name.
            bool fieldAOk = editingField.FieldAType == "measure"
                ? editingField.FieldAMeasureKey.HasValue
                : !string.IsNullOrWhiteSpace(editingField.FieldA);

            // Conditional fields check the condition column, then the value, then Field A;
            // arithmetic fields check Field A and then Field B according to its kind.
            if (editingField.FieldType == "conditional")
            {
                if (string.IsNullOrWhiteSpace(editingField.ConditionField))
                {
                    formError = "Please select a condition field.";
                    return;
                }
                if (string.IsNullOrWhiteSpace(editingField.ConditionValue))
                {
                    formError = "Please select or enter a condition value.";
                    return;
                }
                if (!fieldAOk)
                {
                    formError = "Please select Field A.";
                    return;
                }
            }
            else
            {
                if (!fieldAOk)
                {
                    formError = "Please select Field A.";
                    return;
                }
                // A fixed value must be present and parse as a decimal with NumberStyles.Any under
                // the invariant culture, so "100", " 1.5 " and "1e3" pass; the text is stored as
                // typed, not as the parsed number.
                if (editingField.FieldBType == "fixed")
                {
                    if (string.IsNullOrWhiteSpace(editingField.FieldB))
                    {
                        formError = "Please enter a fixed value.";
                        return;
                    }
                    if (!decimal.TryParse(editingField.FieldB, NumberStyles.Any, CultureInfo.InvariantCulture, out _))
                    {
                        formError = "Fixed value must be a valid number.";
                        return;
                    }
                }
                else if (editingField.FieldBType == "measure")
                {
                    if (!editingField.FieldBMeasureKey.HasValue)
                    {
                        formError = "Please select Field B.";
                        return;
                    }
                }
                else if (string.IsNullOrWhiteSpace(editingField.FieldB))
                {
                    formError = "Please select Field B.";
                    return;
                }
            }

            // The first await below yields to Blazor, which renders the disabled "Saving..."
            // button while the save runs.
            isSaving = true;
            formError = "";
            await ConfigService.SaveLevelComputedFieldAsync(editingField);
            // Reloading brings in the key and any other values assigned when the field was stored.
            computedFields = await ConfigService.GetLevelComputedFieldsAsync(LevelKey);
            isSaving = false;
            // Closed only after the reload, so the list already shows the saved field when the
            // form disappears.
            showForm = false;
        }

        /// <summary>
        /// Hides the form without saving; editingField is simply left behind and replaced the next
        /// time a form opens.
        /// </summary>
        private void CancelForm()
        {
            showForm = false;
            conditionValues = new List<string>();
            formError = "";
        }

        /// <summary>
        /// Returns to the analysis page; a ReturnExpanded of 5, for example, produces
        /// "/admin/analysis?expanded=5", and 0 or less drops the query.
        /// </summary>
        private void GoBack() =>
            Navigation.NavigateTo(ReturnExpanded > 0
                ? $"/admin/analysis?expanded={ReturnExpanded}"
                : "/admin/analysis", false, false);
    }
}
