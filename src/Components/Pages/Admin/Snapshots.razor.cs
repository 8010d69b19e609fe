/*
 * Renders an admin page for scheduled database snapshot definitions and handles its events:
 * listing them, editing one at a time, running a capture on demand, showing capture revisions, and
 * deleting a definition after a second click. BuildRenderTree builds the markup by hand and picks
 * its branch from shared fields: isLoading first, then editing, then the definition table with an
 * optional history panel. The event handlers only change those fields and call ConfigService or
 * SnapshotExecutionService, and Blazor re-renders after each handler. LoadAsync refreshes the list
 * and its template and level name lookups on initialization and after each successful save and
 * delete, and after each run that returns a result. In the editor, the chosen template supplies
 * the level list and the chosen level supplies the field list; identity fields derived from both
 * are shown as always captured and kept out of the stored selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages.Admin
{
    /// <summary>
    /// Access is checked twice: this policy guards the route, and the top of BuildRenderTree checks
    /// IsLoggedIn and HasDesignerAccess again, rendering an access-denied box instead of the page.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize(Policy = "DesignerAccess")]
    [Route("/admin/snapshots")]
    public class Snapshots : ComponentBase
    {
        /// <summary>
        /// The container sets these injected services before any lifecycle method runs; the null!
        /// initialisers only silence nullable warnings until then.
        /// </summary>
        [Inject] private ConfigService ConfigService { get; set; } = null!;
        /// <summary>
        /// Runs captures for RunNow and drops a definition's snapshot tables during
        /// DeleteDefinition.
        /// </summary>
        [Inject] private SnapshotExecutionService Execution { get; set; } = null!;
        /// <summary>
        /// Read on every render and before every write action; IsDesignerReadOnly makes save, run
        /// and delete refuse with a message.
        /// </summary>
        [Inject] private AppAuthStateProvider AuthState { get; set; } = null!;
        [Inject] private NavigationManager Navigation { get; set; } = null!;
        /// <summary>
        /// Receives exceptions caught in save, run and delete, tagged "Snapshots" with the current
        /// username.
        /// </summary>
        [Inject] private ErrorLogService ErrorLog { get; set; } = null!;
        /// <summary>
        /// Text is looked up by key on each render; LoadAsync calls EnsureLoadedAsync before the
        /// first lookup that follows loading.
        /// </summary>
        [Inject] private TooltipTextService TooltipTextSvc { get; set; } = null!;

        /// <summary>
        /// Builds an info marker span whose tooltip text goes in data-info. When the key has no
        /// text, the fragment renders nothing, so the column header shows only its label.
        /// </summary>
        private RenderFragment InfoIcon(string key) => builder =>
        {
            // The lookup runs each time the fragment renders, not when InfoIcon is called, so text
            // loaded later is picked up on the next render.
            var text = TooltipTextSvc.Get(key);
            if (string.IsNullOrEmpty(text))
                return;
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "admin-th-info");
            builder.AddAttribute(2, "data-info", text);
            builder.AddContent(3, "ⓘ");
            builder.CloseElement();
        };

        /// <summary>
        /// Starts true so the first render, which happens while OnInitializedAsync is still
        /// awaiting, shows "Loading…" rather than the empty-list message.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// Replaced wholesale by LoadAsync; each entry becomes one table row.
        /// </summary>
        private List<ConfigSnapshotDefinition> definitions = new();
        private List<ConfigDashboardTemplate> templates = new();
        /// <summary>
        /// Maps TemplateKey to Name for all templates; a definition whose key is missing shows a
        /// dash in the Template column.
        /// </summary>
        private Dictionary<int, string> templateNames = new();
        /// <summary>
        /// Maps LevelKey to DisplayName, filled only from the templates that existing definitions
        /// use; a missing key shows a dash in the Level column.
        /// </summary>
        private Dictionary<int, string> levelNames = new();
        /// <summary>
        /// While true, the Save button is disabled and reads "Saving…".
        /// </summary>
        private bool isSaving;
        /// <summary>
        /// Disables the level picker while OnTemplateChanged fetches the levels of the new
        /// template.
        /// </summary>
        private bool isLoadingLevels;
        /// <summary>
        /// Makes the fields section show "Loading fields…" while OnLevelChanged fetches the fields
        /// of the new level.
        /// </summary>
        private bool isLoadingFields;

        /// <summary>
        /// Working copy of the definition being edited. Non-null switches the page into form mode
        /// and hides "+ New Snapshot". EditDefinition fills it with a new object, so form edits
        /// reach the list only through save and reload.
        /// </summary>
        private ConfigSnapshotDefinition? editing;
        /// <summary>
        /// Levels of the template being edited; feeds the level picker and supplies the primary key
        /// field used by BuildIdentityFields.
        /// </summary>
        private List<ConfigTemplateLevel> editorLevels = new();
        /// <summary>
        /// Fields of the level being edited, after ExcludeMeasureBasedFields has removed the
        /// measure-based ones.
        /// </summary>
        private List<ConfigTemplateLevelField> editorFields = new();
        /// <summary>
        /// Ticked non-identity field names, compared ignoring case, so "Amount" and "amount" count
        /// as one entry.
        /// </summary>
        private HashSet<string> selectedFieldNames = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The level's primary key plus its title fields, as rebuilt by BuildIdentityFields; these
        /// are shown as always captured instead of as checkboxes.
        /// </summary>
        private List<string> identityFieldNames = new();

        /// <summary>
        /// SnapshotKey of the one row whose Delete button has turned into Confirm and Cancel; null
        /// means no row is awaiting confirmation.
        /// </summary>
        private int? confirmDeleteKey;
        /// <summary>
        /// SnapshotKey of the capture started from this page; 0 means none is in progress. Only
        /// that row's button is disabled.
        /// </summary>
        private int runningKey;

        /// <summary>
        /// When set, the history panel is shown under the table, headed with historyCode and
        /// listing historyRevisions.
        /// </summary>
        private int? historyKey;
        private string historyCode = string.Empty;
        private List<ConfigSnapshotRevision> historyRevisions = new();

        /// <summary>
        /// Message shown under the header; an empty string hides it, and feedbackOk chooses the
        /// green or the red colour.
        /// </summary>
        private string feedback = string.Empty;
        private bool feedbackOk = true;

        // ----- page layout -----

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals rather than counters, so the renderer's diff can
            // match frames between renders; the same numbers repeat on every pass through a loop.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Database Snapshots")));
            builder.CloseComponent();

            // Rendering stops here for users without designer access, leaving out the container
            // and every control.
            if (!AuthState.IsLoggedIn || !AuthState.HasDesignerAccess)
            {
                builder.AddMarkupContent(3, "<div class=\"login-container\"><div class=\"login-box\"><h2>Access Denied</h2>\n<p>You do not have permission to view this page.</p></div></div>");
                return;
            }

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "admin-container");

            // The form stays usable in read-only mode; SaveDefinition, RunNow and DeleteDefinition
            // check the same flag and refuse.
            if (AuthState.IsDesignerReadOnly)
                builder.AddMarkupContent(6, "<div class=\"admin-readonly-banner\">View only — read-only Designer mode is enabled. Changes cannot be saved.</div>");

            // Header with title and actions.
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "admin-page-header");
            builder.AddMarkupContent(9, "<div><h2>Database Snapshots</h2>\n<p class=\"admin-welcome\">Scheduled captures of a template level's live data into history for trend reporting</p></div>\n");
            builder.OpenElement(10, "div");
            // New Snapshot is offered only outside the editor, so the current working copy can't
            // be replaced by accident.
            if (editing is null)
            {
                builder.OpenElement(11, "button");
                builder.AddAttribute(12, "class", "admin-btn");
                builder.AddAttribute(13, "data-tooltip", TooltipTextSvc.Get("SNAP_AddSnapshot"));
                builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewDefinition));
                builder.AddContent(15, "+ New Snapshot");
                builder.CloseElement();
            }
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "class", "admin-btn-secondary");
            builder.AddAttribute(18, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddMarkupContent(20, "← Back");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The colour expression falls back to a fixed green when the CSS variable is not
            // defined.
            if (!string.IsNullOrEmpty(feedback))
            {
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "admin-warning");
                builder.AddAttribute(23, "style", "color:" + (feedbackOk ? "var(--clr-success,#2e7d32)" : "#c0392b") + ";");
                builder.AddContent(24, feedback);
                builder.CloseElement();
            }

            // Branch order matters: loading wins over everything, an open editor hides the table,
            // and the table appears only when definitions exist.
            if (isLoading)
            {
                builder.AddMarkupContent(25, "<p class=\"admin-empty\">Loading…</p>");
            }
            else if (editing is not null)
            {
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "admin-form-body");

                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "admin-form-section");

                // Template and level pickers.
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "admin-form-two-col");

                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "admin-form-row");
                builder.AddMarkupContent(34, "<label>Template</label>\n");
                builder.OpenElement(35, "select");
                // TemplateKey 0 matches the "— select —" option, so a new definition shows the
                // placeholder.
                builder.AddAttribute(36, "value", editing.TemplateKey);
                // A plain handler is used instead of a binder because changing the template must
                // also reset the level, clear the fields and load the new template's levels.
                builder.AddAttribute(37, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTemplateChanged));
                builder.OpenElement(38, "option");
                builder.AddAttribute(39, "value", "0");
                builder.AddMarkupContent(40, "— select —");
                builder.CloseElement();
                foreach (var template in templates)
                {
                    builder.OpenElement(41, "option");
                    builder.AddAttribute(42, "value", template.TemplateKey);
                    builder.AddContent(43, template.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(44, "\n");

                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "admin-form-row");
                builder.AddMarkupContent(47, "<label>Level</label>\n");
                builder.OpenElement(48, "select");
                builder.AddAttribute(49, "value", editing.LevelKey);
                builder.AddAttribute(50, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnLevelChanged));
                // The level picker can't be used until a template is chosen and its levels have
                // arrived.
                builder.AddAttribute(51, "disabled", editing.TemplateKey == 0 || isLoadingLevels);
                builder.OpenElement(52, "option");
                builder.AddAttribute(53, "value", "0");
                // The placeholder wording tells the user why the list is empty when no template is
                // chosen.
                builder.AddContent(54, editing.TemplateKey == 0 ? "— select a template first —" : "— select —");
                builder.CloseElement();
                foreach (var level in editorLevels)
                {
                    builder.OpenElement(55, "option");
                    builder.AddAttribute(56, "value", level.LevelKey);
                    builder.AddContent(57, level.DisplayName);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(58, "\n\n");

                // Name and description.
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "admin-form-two-col");

                builder.OpenElement(61, "div");
                builder.AddAttribute(62, "class", "admin-form-row");
                builder.AddMarkupContent(63, "<label>Name</label>\n");
                builder.OpenElement(64, "input");
                builder.AddAttribute(65, "type", "text");
                builder.AddAttribute(66, "maxlength", "200");
                builder.AddAttribute(67, "value", BindConverter.FormatValue(editing.Name));
                // The binder writes the typed text back into editing.Name on change;
                // SetUpdatesAttributeName tells the renderer that the browser itself updates
                // "value", so the two stay in step.
                builder.AddAttribute(68, "onchange", EventCallback.Factory.CreateBinder(this, value => editing!.Name = value, editing.Name));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(69, "\n");

                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "admin-form-row");
                builder.AddMarkupContent(72, "<label>Description</label>\n");
                builder.OpenElement(73, "input");
                builder.AddAttribute(74, "type", "text");
                builder.AddAttribute(75, "maxlength", "500");
                builder.AddAttribute(76, "value", BindConverter.FormatValue(editing.Description));
                builder.AddAttribute(77, "onchange", EventCallback.Factory.CreateBinder(this, value => editing!.Description = value, editing.Description));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(78, "\n\n");

                // Schedule.
                builder.OpenElement(79, "div");
                builder.AddAttribute(80, "class", "admin-form-two-col");

                builder.OpenElement(81, "div");
                builder.AddAttribute(82, "class", "admin-form-row");
                builder.AddMarkupContent(83, "<label>Frequency</label>\n");
                builder.OpenElement(84, "select");
                // Frequency uses a handler rather than a binder because OnFrequencyChanged also
                // resets DayReference to a valid option for the new frequency.
                builder.AddAttribute(85, "value", editing.Frequency);
                builder.AddAttribute(86, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFrequencyChanged));
                builder.OpenElement(87, "option");
                builder.AddAttribute(88, "value", "Weekly");
                builder.AddContent(89, "Weekly");
                builder.CloseElement();
                builder.AddMarkupContent(90, "\n");
                builder.OpenElement(91, "option");
                builder.AddAttribute(92, "value", "Fortnightly");
                builder.AddContent(93, "Fortnightly");
                builder.CloseElement();
                builder.AddMarkupContent(94, "\n");
                builder.OpenElement(95, "option");
                builder.AddAttribute(96, "value", "Monthly");
                builder.AddContent(97, "Monthly");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(98, "\n");

                builder.OpenElement(99, "div");
                builder.AddAttribute(100, "class", "admin-form-row");
                builder.OpenElement(101, "label");
                // The label and the option list both depend on Frequency: Monthly picks a day
                // number, the other two frequencies pick a weekday name.
                builder.AddContent(102, editing.Frequency == "Monthly" ? "Day of Month" : "Day of Week");
                builder.CloseElement();
                // The numeric days stop at 28, a day every month has; "Last" covers the month's
                // final day. DayReference therefore holds "1" to "28" or "Last".
                if (editing.Frequency == "Monthly")
                {
                    builder.OpenElement(103, "select");
                    // DayReference is a string; each int option value renders as text, so choosing
                    // the fifth option stores "5".
                    builder.AddAttribute(104, "value", BindConverter.FormatValue(editing.DayReference));
                    builder.AddAttribute(105, "onchange", EventCallback.Factory.CreateBinder(this, value => editing!.DayReference = value, editing.DayReference));
                    builder.SetUpdatesAttributeName("value");
                    for (var day = 1; day <= 28; day++)
                    {
                        builder.OpenElement(106, "option");
                        builder.AddAttribute(107, "value", day);
                        builder.AddContent(108, day);
                        builder.CloseElement();
                    }
                    builder.OpenElement(109, "option");
                    builder.AddAttribute(110, "value", "Last");
                    builder.AddContent(111, "Last day");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(112, "select");
                    builder.AddAttribute(113, "value", BindConverter.FormatValue(editing.DayReference));
                    builder.AddAttribute(114, "onchange", EventCallback.Factory.CreateBinder(this, value => editing!.DayReference = value, editing.DayReference));
                    builder.SetUpdatesAttributeName("value");
                    // Weekly and Fortnightly share the weekday list, so DayReference holds a name
                    // such as "Monday".
                    foreach (var weekday in Weekdays)
                    {
                        builder.OpenElement(115, "option");
                        builder.AddAttribute(116, "value", weekday);
                        builder.AddContent(117, weekday);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(118, "\n\n");

                // Active flag.
                builder.OpenElement(119, "div");
                builder.AddAttribute(120, "class", "admin-form-check");
                builder.OpenElement(121, "input");
                builder.AddAttribute(122, "type", "checkbox");
                builder.AddAttribute(123, "id", "ss-active");
                // The binder and the "checked" updates attribute keep IsActive in step with the
                // checkbox.
                builder.AddAttribute(124, "checked", BindConverter.FormatValue(editing.IsActive));
                builder.AddAttribute(125, "onchange", EventCallback.Factory.CreateBinder(this, value => editing!.IsActive = value, editing.IsActive));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(126, "\n");
                builder.AddMarkupContent(127, "<label for=\"ss-active\">Active</label>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(128, "\n\n");

                // Fields to capture.
                builder.OpenElement(129, "div");
                builder.AddAttribute(130, "class", "admin-form-section");
                builder.AddMarkupContent(131, "<div class=\"admin-form-section-title\">Fields to Capture</div>");
                // The messages are checked in order: no level chosen, fields still loading, level
                // has no fields, and only then the identity line and the checkboxes.
                if (editing.LevelKey == 0)
                {
                    builder.AddMarkupContent(132, "<p class=\"admin-empty\">Select a level to choose which of its fields to capture.</p>");
                }
                else if (isLoadingFields)
                {
                    builder.AddMarkupContent(133, "<p class=\"admin-empty\">Loading fields…</p>");
                }
                else if (editorFields.Count == 0)
                {
                    builder.AddMarkupContent(134, "<p class=\"admin-empty\">This level has no fields configured.</p>");
                }
                else
                {
                    // The "always captured" line appears only when BuildIdentityFields found a
                    // primary key or title field.
                    if (identityFieldNames.Count > 0)
                    {
                        builder.OpenElement(135, "p");
                        builder.AddAttribute(136, "class", "field-hint");
                        builder.AddAttribute(137, "style", "margin-bottom:0.9rem;");
                        builder.AddMarkupContent(138, "\nAlways captured so each row can be identified: ");
                        builder.AddContent(139, IdentityDisplay);
                        builder.CloseElement();
                    }

                    // MeasureFields builds a new filtered list on each access, so it is read once
                    // here and reused for the count check and the loop.
                    var measureFields = MeasureFields;
                    if (measureFields.Count == 0)
                    {
                        builder.AddMarkupContent(140, "<p class=\"admin-empty\">This level has no additional fields to capture.</p>");
                    }
                    else
                    {
                        foreach (var field in measureFields)
                        {
                            // The id includes FieldKey so each label's "for" points at its own
                            // checkbox.
                            var inputId = "ss-field-" + field.FieldKey.ToString();
                            builder.OpenElement(141, "div");
                            builder.AddAttribute(142, "class", "admin-form-check");
                            builder.OpenElement(143, "input");
                            builder.AddAttribute(144, "type", "checkbox");
                            builder.AddAttribute(145, "id", inputId);
                            builder.AddAttribute(146, "checked", selectedFieldNames.Contains(field.FieldName));
                            // Each pass of the foreach has its own field variable, so each handler
                            // toggles its own field name. A checkbox change event carries a bool,
                            // which the cast relies on.
                            builder.AddAttribute(147, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleField(field.FieldName, (bool)e.Value!)));
                            builder.CloseElement();
                            builder.AddMarkupContent(148, "\n");
                            builder.OpenElement(149, "label");
                            builder.AddAttribute(150, "for", inputId);
                            // Falls back to the raw field name when no display name is configured.
                            builder.AddContent(151, string.IsNullOrWhiteSpace(field.DisplayName) ? field.FieldName : field.DisplayName);
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                    }
                }
                builder.CloseElement();
                builder.AddMarkupContent(152, "\n\n");

                // Save / cancel.
                builder.OpenElement(153, "div");
                builder.AddAttribute(154, "style", "margin-top:1.2rem;");
                builder.OpenElement(155, "button");
                builder.AddAttribute(156, "class", "admin-btn");
                // SaveDefinition validates first and leaves the form open with a red message when
                // a check fails.
                builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveDefinition));
                builder.AddAttribute(158, "disabled", isSaving);
                builder.AddContent(159, isSaving ? "Saving…" : "Save");
                builder.CloseElement();
                builder.AddMarkupContent(160, "\n");
                builder.OpenElement(161, "button");
                builder.AddAttribute(162, "class", "admin-btn-secondary");
                // Cancel drops the working copy without a save.
                builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
                builder.AddContent(164, "Cancel");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            else if (definitions.Count == 0)
            {
                // This branch shows only when loading finished, no editor is open and the list
                // came back empty.
                builder.AddMarkupContent(165, "<p class=\"admin-empty\">No snapshot definitions yet. Click “+ New Snapshot” to create one.</p>");
            }
            else
            {
                builder.OpenElement(166, "table");
                builder.AddAttribute(167, "class", "admin-table");
                builder.OpenElement(168, "thead");
                builder.OpenElement(169, "tr");
                builder.AddMarkupContent(170, "<th>Code</th>\n");
                builder.AddMarkupContent(171, "<th>Name</th>\n");
                builder.AddMarkupContent(172, "<th>Template</th>\n");
                builder.AddMarkupContent(173, "<th>Level</th>\n");
                builder.OpenElement(174, "th");
                builder.AddContent(175, "Schedule ");
                // The Schedule and Active headers show an info marker only when tooltip text
                // exists for their keys.
                builder.AddContent(176, InfoIcon("SS_InfoSchedule"));
                builder.CloseElement();
                builder.AddMarkupContent(177, "\n");
                builder.OpenElement(178, "th");
                builder.AddContent(179, "Active ");
                builder.AddContent(180, InfoIcon("SS_InfoActive"));
                builder.CloseElement();
                builder.AddMarkupContent(181, "\n");
                builder.AddMarkupContent(182, "<th>Last Captured (UTC)</th>\n<th></th>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(183, "\n");

                builder.OpenElement(184, "tbody");
                // Each row's handlers capture d for that pass, so Edit, Run, History and Delete
                // act on their own row's definition.
                foreach (var d in definitions)
                {
                    builder.OpenElement(185, "tr");

                    builder.OpenElement(186, "td");
                    builder.AddContent(187, d.SnapshotCode);
                    builder.CloseElement();
                    builder.AddMarkupContent(188, "\n");

                    builder.OpenElement(189, "td");
                    builder.AddContent(190, d.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(191, "\n");

                    builder.OpenElement(192, "td");
                    // TryGetValue avoids a KeyNotFoundException when a definition points at a
                    // template that is not in the loaded list.
                    builder.AddContent(193, templateNames.TryGetValue(d.TemplateKey, out var templateName) ? templateName : "—");
                    builder.CloseElement();
                    builder.AddMarkupContent(194, "\n");

                    builder.OpenElement(195, "td");
                    builder.AddContent(196, levelNames.TryGetValue(d.LevelKey, out var levelName) ? levelName : "—");
                    builder.CloseElement();
                    builder.AddMarkupContent(197, "\n");

                    builder.OpenElement(198, "td");
                    builder.AddContent(199, d.Frequency);
                    builder.AddMarkupContent(200, " — ");
                    builder.AddContent(201, d.DayReference);
                    builder.CloseElement();
                    builder.AddMarkupContent(202, "\n");

                    builder.OpenElement(203, "td");
                    builder.AddContent(204, d.IsActive ? "Yes" : "No");
                    builder.CloseElement();
                    builder.AddMarkupContent(205, "\n");

                    builder.OpenElement(206, "td");
                    // Formatted as two-digit day, abbreviated month name, four-digit year and
                    // 24-hour time; a null value shows "Never".
                    builder.AddContent(207, d.LastCapturedAt.HasValue ? d.LastCapturedAt.Value.ToString("dd MMM yyyy HH:mm") : "Never");
                    builder.CloseElement();
                    builder.AddMarkupContent(208, "\n");

                    builder.OpenElement(209, "td");
                    builder.OpenElement(210, "button");
                    builder.AddAttribute(211, "class", "admin-btn-small");
                    builder.AddAttribute(212, "data-tooltip", TooltipTextSvc.Get("SS_EditSnapshot"));
                    builder.AddAttribute(213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditDefinition(d)));
                    builder.AddContent(214, "Edit");
                    builder.CloseElement();
                    builder.AddMarkupContent(215, "\n");

                    builder.OpenElement(216, "button");
                    builder.AddAttribute(217, "class", "admin-btn-small");
                    builder.AddAttribute(218, "data-tooltip", TooltipTextSvc.Get("SS_RunNow"));
                    builder.AddAttribute(219, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunNow(d)));
                    // Only the row matching runningKey is disabled and reads "Running…"; the other
                    // rows keep their Snapshot Now buttons.
                    builder.AddAttribute(220, "disabled", runningKey == d.SnapshotKey);
                    builder.AddContent(221, runningKey == d.SnapshotKey ? "Running…" : "Snapshot Now");
                    builder.CloseElement();
                    builder.AddMarkupContent(222, "\n");

                    builder.OpenElement(223, "button");
                    builder.AddAttribute(224, "class", "admin-btn-small");
                    builder.AddAttribute(225, "data-tooltip", TooltipTextSvc.Get("SS_ShowHistory"));
                    builder.AddAttribute(226, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowHistory(d)));
                    builder.AddContent(227, "History");
                    builder.CloseElement();

                    // Deleting takes two clicks: Delete stores this row's key, which swaps in
                    // Confirm and Cancel for that row alone.
                    if (confirmDeleteKey == d.SnapshotKey)
                    {
                        builder.OpenElement(228, "button");
                        builder.AddAttribute(229, "class", "admin-btn-small admin-btn-danger");
                        builder.AddAttribute(230, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteDefinition(d)));
                        builder.AddContent(231, "Confirm");
                        builder.CloseElement();
                        builder.AddMarkupContent(232, "\n");
                        builder.OpenElement(233, "button");
                        builder.AddAttribute(234, "class", "admin-btn-small");
                        // Cancel clears the key, so the row goes back to its single Delete button.
                        builder.AddAttribute(235, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { confirmDeleteKey = null; }));
                        builder.AddContent(236, "Cancel");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(237, "button");
                        builder.AddAttribute(238, "class", "admin-btn-small admin-btn-danger");
                        // confirmDeleteKey holds a single key, so asking to delete another row
                        // moves the confirmation to it.
                        builder.AddAttribute(239, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { confirmDeleteKey = d.SnapshotKey; }));
                        builder.AddContent(240, "Delete");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                // Capture history of the selected definition.
                if (historyKey.HasValue)
                {
                    // The panel sits inside the table branch, so it is hidden while the editor is
                    // open; NewDefinition and EditDefinition also clear historyKey, so it stays
                    // closed after editing.
                    builder.OpenElement(241, "div");
                    builder.AddAttribute(242, "class", "admin-form-section");
                    builder.AddAttribute(243, "style", "margin-top:1.25rem;");
                    builder.OpenElement(244, "div");
                    builder.AddAttribute(245, "class", "admin-form-section-title");
                    builder.AddMarkupContent(246, "Capture History — ");
                    builder.AddContent(247, historyCode);
                    builder.CloseElement();

                    // A definition with no revisions still opens the panel, with a "No captures
                    // recorded yet" note.
                    if (historyRevisions.Count == 0)
                    {
                        builder.AddMarkupContent(248, "<p class=\"admin-empty\">No captures recorded yet.</p>");
                    }
                    else
                    {
                        builder.OpenElement(249, "table");
                        builder.AddAttribute(250, "class", "admin-table");
                        builder.AddMarkupContent(251, "<thead><tr><th>Revision</th><th>Captured (UTC)</th><th>Rows</th><th>By</th></tr></thead>\n");
                        builder.OpenElement(252, "tbody");
                        foreach (var revision in historyRevisions)
                        {
                            builder.OpenElement(253, "tr");
                            builder.OpenElement(254, "td");
                            builder.AddContent(255, revision.RevisionNumber);
                            builder.CloseElement();
                            builder.AddMarkupContent(256, "\n");
                            builder.OpenElement(257, "td");
                            builder.AddContent(258, revision.CapturedAt.ToString("dd MMM yyyy HH:mm"));
                            builder.CloseElement();
                            builder.AddMarkupContent(259, "\n");
                            builder.OpenElement(260, "td");
                            builder.AddContent(261, revision.RowCount);
                            builder.CloseElement();
                            builder.AddMarkupContent(262, "\n");
                            builder.OpenElement(263, "td");
                            // Revisions without a recorded user show a dash.
                            builder.AddContent(264, revision.CapturedBy ?? "—");
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.OpenElement(265, "button");
                    builder.AddAttribute(266, "class", "admin-btn-secondary");
                    builder.AddAttribute(267, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseHistory));
                    builder.AddContent(268, "Close");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            // Closes the admin-container div opened after the access check.
            builder.CloseElement();
        }

        /// <summary>
        /// Loads once when the component initializes; the handlers call LoadAsync again to refresh.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadAsync();
        }

        /// <summary>
        /// Loads in order: tooltip text, definitions, all templates, then levels for each distinct
        /// TemplateKey among the definitions. Definitions on templates 3, 3 and 7 make two level
        /// calls. There is no exception handling here, so a failure reaches the caller's catch
        /// block in SaveDefinition, RunNow or DeleteDefinition.
        /// </summary>
        private async Task LoadAsync()
        {
            await TooltipTextSvc.EnsureLoadedAsync();
            isLoading = true;
            definitions = await ConfigService.GetSnapshotDefinitionsAsync();
            templates = await ConfigService.GetAllTemplatesAsync();
            // ToDictionary throws if two templates share a TemplateKey.
            templateNames = templates.ToDictionary(t => t.TemplateKey, t => t.Name);
            // Rebuilt from scratch so levels of templates no longer used by any definition drop
            // out.
            levelNames = new Dictionary<int, string>();
            foreach (var tk in definitions.Select(d => d.TemplateKey).Distinct())
            {
                // One awaited call per template key, run one after another.
                var levels = await ConfigService.GetTemplateLevelsAsync(tk);
                foreach (var l in levels)
                    levelNames[l.LevelKey] = l.DisplayName;
            }
            // Cleared only after every lookup has finished, so the table never renders with partly
            // filled name maps.
            isLoading = false;
        }

        private void GoBack()
        {
            // Returns to the admin landing route, leaving any open editor unsaved.
            Navigation.NavigateTo("/admin");
        }

        // ----- definition editing -----

        private static readonly string[] Weekdays = new[] { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };

        /// <summary>
        /// Defaults of Monthly and "1" match the first option of the day picker. HistoryEnabled is
        /// set here and forced again in SaveDefinition. TemplateKey and LevelKey stay 0, which
        /// leaves both pickers on their placeholders.
        /// </summary>
        private void NewDefinition()
        {
            editing = new ConfigSnapshotDefinition
            {
                Frequency = "Monthly",
                DayReference = "1",
                IsActive = true,
                HistoryEnabled = true
            };
            // Clears leftovers from a previous edit so the new form starts with no levels, fields,
            // selection or identity fields.
            editorLevels = new List<ConfigTemplateLevel>();
            editorFields = new List<ConfigTemplateLevelField>();
            selectedFieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            identityFieldNames = new List<string>();
            // Clears any pending delete confirmation and closes the history panel, so neither
            // reappears when the editor closes.
            confirmDeleteKey = null;
            historyKey = null;
            ClearFeedback();
        }

        /// <summary>
        /// The steps depend on each other: levels and fields load first, measure-based fields are
        /// removed, BuildIdentityFields reads both lists, and only then can IsIdentity filter the
        /// stored selection. A definition with TemplateKey or LevelKey 0 gets empty lists instead
        /// of a service call.
        /// </summary>
        private async Task EditDefinition(ConfigSnapshotDefinition def)
        {
            // Each property is copied into a new object, so the list row is untouched until a save
            // and LoadAsync replace it.
            editing = new ConfigSnapshotDefinition
            {
                SnapshotKey = def.SnapshotKey,
                SnapshotCode = def.SnapshotCode,
                TemplateKey = def.TemplateKey,
                LevelKey = def.LevelKey,
                Name = def.Name,
                Description = def.Description,
                Frequency = def.Frequency,
                DayReference = def.DayReference,
                IsActive = def.IsActive,
                HistoryEnabled = def.HistoryEnabled,
                LastCapturedAt = def.LastCapturedAt,
                CreatedAt = def.CreatedAt,
                CreatedBy = def.CreatedBy
            };

            // Load level list for the selected template.
            editorLevels = def.TemplateKey > 0
                ? await ConfigService.GetTemplateLevelsAsync(def.TemplateKey)
                : new List<ConfigTemplateLevel>();

            // Load field list for the selected level.
            editorFields = def.LevelKey > 0
                ? await ConfigService.GetLevelFieldsAsync(def.LevelKey)
                : new List<ConfigTemplateLevelField>();

            // Exclude measure-based fields from the available set.
            if (def.LevelKey > 0)
                editorFields = await ExcludeMeasureBasedFields(editorFields, def.LevelKey);

            // Identity fields — rendered first, locked on, not stored as selectable checkboxes.
            BuildIdentityFields();

            // Stored field names that are no longer in editorFields stay in the set but get no
            // checkbox, and SaveDefinition drops them because it filters through editorFields.
            var fields = await ConfigService.GetSnapshotFieldsAsync(def.SnapshotKey);
            // Identity fields are filtered out of the checkbox set (they're locked on above).
            selectedFieldNames = new HashSet<string>(
                fields.Select(f => f.FieldExpression).Where(n => !IsIdentity(n)),
                StringComparer.OrdinalIgnoreCase);

            // Clears a pending delete confirmation and the history panel, as NewDefinition does.
            confirmDeleteKey = null;
            historyKey = null;
            ClearFeedback();
        }

        /// <summary>
        /// Only editing is cleared; the editor lists keep their contents until the next New or Edit
        /// replaces them.
        /// </summary>
        private void CancelEdit()
        {
            editing = null;
            ClearFeedback();
        }

        /// <summary>
        /// Switching template makes every later choice invalid: the level goes back to 0 and the
        /// fields, selection and identity fields are cleared before the new levels load.
        /// </summary>
        private async Task OnTemplateChanged(ChangeEventArgs e)
        {
            if (editing is null) return;
            // TryParse leaves tk at 0 on a null or non-numeric value, which is the placeholder
            // option, so no levels are fetched.
            int.TryParse(e.Value?.ToString(), out var tk);
            editing.TemplateKey = tk;
            editing.LevelKey = 0;
            editorFields = new List<ConfigTemplateLevelField>();
            selectedFieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            identityFieldNames = new List<string>();
            // The handler is async, so Blazor renders at the await below; the flag keeps the level
            // picker disabled until the levels arrive.
            isLoadingLevels = true;
            editorLevels = editing.TemplateKey > 0
                ? await ConfigService.GetTemplateLevelsAsync(editing.TemplateKey)
                : new List<ConfigTemplateLevel>();
            isLoadingLevels = false;
        }

        /// <summary>
        /// Picking a level clears the ticked fields, loads and filters the level's fields, then
        /// rebuilds the identity fields from the new list.
        /// </summary>
        private async Task OnLevelChanged(ChangeEventArgs e)
        {
            if (editing is null) return;
            int.TryParse(e.Value?.ToString(), out var lk);
            editing.LevelKey = lk;
            selectedFieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Shows "Loading fields…" during the fetch; with LevelKey 0 the fields section shows
            // its "select a level" message instead.
            isLoadingFields = true;
            editorFields = editing.LevelKey > 0
                ? await ConfigService.GetLevelFieldsAsync(editing.LevelKey)
                : new List<ConfigTemplateLevelField>();
            if (editing.LevelKey > 0)
                editorFields = await ExcludeMeasureBasedFields(editorFields, editing.LevelKey);
            isLoadingFields = false;
            // Runs after editorFields is final, because the title fields are read from it.
            BuildIdentityFields();
        }

        /// <summary>
        /// Strips fields that carry a measure-based rule from the available list, so they are
        /// not offered for snapshot capture.
        /// </summary>
        private async Task<List<ConfigTemplateLevelField>> ExcludeMeasureBasedFields(
            List<ConfigTemplateLevelField> fields, int levelKey)
        {
            // Aliases for the level are compared with each field's FieldName.
            var exclude = await ConfigService.GetMeasureBasedFieldAliasesAsync(levelKey);

            // With nothing to exclude, the same list instance is returned; otherwise a new
            // filtered list is built.
            return exclude.Count == 0
                ? fields
                : fields.Where(f => !exclude.Contains(f.FieldName)).ToList();
        }

        /// <summary>
        /// A null value falls back to Monthly. Switching from Monthly day "15" to Weekly resets the
        /// day to "Monday", since "15" is not a weekday option; switching back to Monthly gives
        /// "1".
        /// </summary>
        private void OnFrequencyChanged(ChangeEventArgs e)
        {
            if (editing is null) return;
            editing.Frequency = e.Value?.ToString() ?? "Monthly";
            // Reset the day reference to a sensible default when the frequency changes.
            editing.DayReference = editing.Frequency == "Monthly" ? "1" : "Monday";
        }

        /// <summary>
        /// Add and Remove on the set do nothing for a name already present or already absent, so a
        /// repeated event is harmless.
        /// </summary>
        private void ToggleField(string fieldName, bool on)
        {
            if (on) selectedFieldNames.Add(fieldName);
            else selectedFieldNames.Remove(fieldName);
        }

        /// <summary>True when the named field is one of the level's identity fields
        /// (level primary key + title slots) and therefore locked on.</summary>
        private bool IsIdentity(string name) =>
            identityFieldNames.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Identity field labels (by display name where available) for the summary line.</summary>
        private string IdentityDisplay => string.Join(", ",
            identityFieldNames.Select(c =>
            {
                // Each identity name is matched to a loaded field ignoring case and shown by its
                // display name when it has one. With identity names OrderId and Title, and Title
                // displayed as "Order Title", the line reads "OrderId, Order Title".
                var f = editorFields.FirstOrDefault(x => string.Equals(x.FieldName, c, StringComparison.OrdinalIgnoreCase));
                return f is not null && !string.IsNullOrWhiteSpace(f.DisplayName) ? f.DisplayName : c;
            }));

        /// <summary>The measure-value fields the user picks — excludes the identity fields.</summary>
        private List<ConfigTemplateLevelField> MeasureFields =>
            editorFields.Where(f => !IsIdentity(f.FieldName)).ToList();

        /// <summary>
        /// Works out which fields are the level's identity fields from the already-loaded
        /// template level + level field data: the level's primary key plus the fields flagged
        /// as the level's two title fields.
        /// </summary>
        private void BuildIdentityFields()
        {
            // Always starts from an empty list, so with no editor or LevelKey 0 nothing is treated
            // as identity.
            identityFieldNames = new List<string>();
            if (editing is null || editing.LevelKey == 0)
                return;

            // If the level is not in editorLevels or has no PrimaryKeyField, only title fields are
            // added.
            var level = editorLevels.FirstOrDefault(l => l.LevelKey == editing.LevelKey);
            if (level is not null && !string.IsNullOrWhiteSpace(level.PrimaryKeyField))
                identityFieldNames.Add(level.PrimaryKeyField);

            // Only the first field carrying each flag counts; a blank name is skipped.
            var title1 = editorFields.FirstOrDefault(f => f.IsTitleField1)?.FieldName;
            var title2 = editorFields.FirstOrDefault(f => f.IsTitleField2)?.FieldName;
            if (!string.IsNullOrWhiteSpace(title1))
                identityFieldNames.Add(title1);
            if (!string.IsNullOrWhiteSpace(title2))
                identityFieldNames.Add(title2);
        }

        /// <summary>
        /// Checks run in order: read-only mode, an open editor, a name, a template, a level, then
        /// at least one ticked field. Each failed check sets a red message and returns, leaving the
        /// form open.
        /// </summary>
        private async Task SaveDefinition()
        {
            // Read-only mode is checked before anything else, so even invalid input gets the
            // read-only message.
            if (AuthState.IsDesignerReadOnly)
            {
                Fail("Read-only mode is enabled — changes cannot be saved.");
                return;
            }

            // Guards against a click arriving after the editor has closed.
            if (editing is null) return;

            // A name made only of whitespace counts as empty.
            if (string.IsNullOrWhiteSpace(editing.Name))
            {
                Fail("Name is required.");
                return;
            }
            if (editing.TemplateKey == 0)
            {
                Fail("Select a template.");
                return;
            }
            if (editing.LevelKey == 0)
            {
                Fail("Select a level.");
                return;
            }

            // The feature tracks history — every capture is a new revision, kept for comparison.
            editing.HistoryEnabled = true;

            // Identity fields are locked on and always captured, so only the user's selected
            // measure fields are stored here.
            var fields = editorFields
                .Where(lf => !IsIdentity(lf.FieldName) &&
                             selectedFieldNames.Contains(lf.FieldName))
                .Select(lf => new ConfigSnapshotField { FieldExpression = lf.FieldName })
                .ToList();
            // The selection passes through editorFields, so only fields offered for the current
            // level are stored. At least one must remain once identity fields are removed.
            if (fields.Count == 0)
            {
                Fail("Select at least one field to capture.");
                return;
            }

            // Disables the Save button while the service calls are awaited.
            isSaving = true;
            try
            {
                // SnapshotKey 0 marks a new definition: Create returns the new key, which the
                // field save below needs. An existing definition keeps its key and is updated in
                // place.
                var key = editing.SnapshotKey;
                if (key == 0)
                    key = await ConfigService.CreateSnapshotDefinitionAsync(editing);
                else
                    await ConfigService.UpdateSnapshotDefinitionAsync(editing);

                // Fields are saved after the definition so that a newly created key exists.
                await ConfigService.SaveSnapshotFieldsAsync(key, fields);

                // The list reloads before the editor closes, so the table that appears already
                // shows the saved row; the success message is set last.
                await LoadAsync();
                editing = null;
                Ok("Snapshot saved.");
            }
            catch (Exception ex)
            {
                // On failure the editor stays open with the user's input and the exception message
                // is shown.
                ErrorLog.Log("Snapshots", ex, username: AuthState.CurrentUser?.Username);
                Fail($"Save failed: {ex.Message}");
            }
            finally
            {
                // Runs on success and failure alike, so the Save button is always re-enabled.
                isSaving = false;
            }
        }

        // ----- run now -----

        private async Task RunNow(ConfigSnapshotDefinition def)
        {
            // Running a capture counts as a change, so read-only mode blocks it.
            if (AuthState.IsDesignerReadOnly)
            {
                Fail("Read-only mode is enabled — changes cannot be saved.");
                return;
            }

            // StateHasChanged is requested before the capture is awaited, so the row shows
            // "Running…" and the old message disappears during the wait.
            runningKey = def.SnapshotKey;
            ClearFeedback();
            StateHasChanged();
            try
            {
                // Falls back to "unknown" when no current user is available.
                var by = AuthState.CurrentUser?.Username ?? "unknown";
                // An exception from the capture or the reload is logged and shown as feedback.
                // The finally block still clears runningKey. A failure reported through
                // result.Success = false shows result.Error instead.
                var result = await Execution.ExecuteSnapshotAsync(def.SnapshotKey, by);
                // A success message reports the row count and the revision number from the result;
                // otherwise the result's Error text is shown.
                if (result.Success)
                    Ok($"{def.SnapshotCode}: captured {result.RowCount} rows (revision {result.RevisionNumber}).");
                else
                    Fail($"{def.SnapshotCode}: {result.Error}");
                // Reloads whether the capture succeeded or not, so Last Captured reflects the
                // stored state.
                await LoadAsync();
            }
            catch (Exception ex)
            {
                ErrorLog.Log("Snapshots", ex, username: AuthState.CurrentUser?.Username);
                Fail($"{def.SnapshotCode}: snapshot failed: {ex.Message}");
            }
            finally
            {
                // Cleared in every case, so the button comes back after a result or an exception.
                runningKey = 0;
            }
        }

        // ----- history viewer -----

        private async Task ShowHistory(ConfigSnapshotDefinition def)
        {
            // Opening history for another definition replaces the open panel; only one panel is
            // shown at a time.
            historyKey = def.SnapshotKey;
            historyCode = def.SnapshotCode;
            historyRevisions = await ConfigService.GetRevisionsForSnapshotAsync(def.SnapshotKey);
        }

        /// <summary>
        /// Empties the revision list as well as hiding the panel.
        /// </summary>
        private void CloseHistory()
        {
            historyKey = null;
            historyRevisions = new List<ConfigSnapshotRevision>();
        }

        // ----- delete -----

        private async Task DeleteDefinition(ConfigSnapshotDefinition def)
        {
            // Read-only mode blocks delete before any tables are touched.
            if (AuthState.IsDesignerReadOnly)
            {
                Fail("Read-only mode is enabled — changes cannot be saved.");
                return;
            }

            try
            {
                // The snapshot tables are dropped before the definition is removed; if the drop
                // throws, the definition is kept and the error is shown.
                await Execution.DropSnapshotTablesAsync(def.SnapshotCode);
                await ConfigService.DeleteSnapshotDefinitionAsync(def.SnapshotKey);
                // Reload happens before the confirmation key is cleared.
                await LoadAsync();
                // Cleared only on success; after a failure the row still shows Confirm and Cancel.
                confirmDeleteKey = null;
                Ok($"{def.SnapshotCode} deleted.");
            }
            catch (Exception ex)
            {
                ErrorLog.Log("Snapshots", ex, username: AuthState.CurrentUser?.Username);
                Fail($"Delete failed: {ex.Message}");
            }
        }

        // ----- feedback -----

        private void Ok(string msg) { feedback = msg; feedbackOk = true; }
        /// <summary>
        /// Ok and Fail both overwrite the single message, so the last call before a render wins;
        /// ClearFeedback hides the message by emptying it and resets the colour to success.
        /// </summary>
        private void Fail(string msg) { feedback = msg; feedbackOk = false; }
        private void ClearFeedback() { feedback = string.Empty; feedbackOk = true; }
    }
}
