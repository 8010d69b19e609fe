/*
 * Shows one record of a template level as a hand-built render tree. OnInitializedAsync checks the
 * signed-in user and their access to the template, then fills the component's fields in order: the
 * record's row, its parent rows, the detail section layout, aggregates over the level directly
 * below, the side structures and the notes. BuildRenderTree only reads those fields. Field cells
 * are placed on a CSS grid by a packing pass that runs once per section and is cached. The note
 * buttons and the side-structure pager call the services, reload the affected list and let the
 * page render again.
 */
namespace VisualNavigator.Components.Pages
{
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;
    using VisualNavigator.Auth;
    using VisualNavigator.ConfigModels;
    using VisualNavigator.Services;

    /// <summary>
    /// The route constraints bind TemplateKey and LevelKey as integers and RecordKey as raw text.
    /// RecordKey is passed unchanged to the row, parent-row and note lookups.
    /// </summary>
    [Authorize]
    [Route("/detail/{TemplateKey:int}/{LevelKey:int}/{RecordKey}")]
    public class DetailView : ComponentBase
    {
        [Parameter] public int TemplateKey { get; set; }
        [Parameter] public int LevelKey { get; set; }
        [Parameter] public string RecordKey { get; set; } = string.Empty;

        /// <summary>
        /// Injected services: the auth provider supplies the user, ConfigService supplies layout,
        /// aggregate config and notes, and DynamicDataService supplies the record data.
        /// </summary>
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
        [Inject] private ILogger<DetailView> Logger { get; set; } = default!;
        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private TemplateStateService TemplateState { get; set; } = default!;
        [Inject] private ConfigService ConfigService { get; set; } = default!;
        [Inject] private DynamicDataService DynamicDataService { get; set; } = default!;

        /// <summary>
        /// Starts true so the first render shows "Loading..." while OnInitializedAsync is still
        /// awaiting. Each return path of OnInitializedAsync sets it to false.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// True while SaveNote awaits the service. It disables the Add Note button and changes its
        /// label to "Saving...".
        /// </summary>
        private bool isSavingNote = false;
        /// <summary>
        /// Set when there is no signed-in user or the template is not among the user's published
        /// templates. It picks the access message and hides the notes and side-structure blocks.
        /// </summary>
        private bool accessDenied = false;
        /// <summary>
        /// Kept in step with the textarea on every input event. It also decides whether Add Note is
        /// enabled.
        /// </summary>
        private string newNoteText = "";
        /// <summary>
        /// Side-structure keys whose body is hidden. Only collapsible structures get the click
        /// handler that adds keys here.
        /// </summary>
        private HashSet<int> collapsedStructures = new();
        /// <summary>
        /// Requested page number per side-structure key. The whole map is passed to the service on
        /// every load. A key that is not present is shown as page 1 by the pager.
        /// </summary>
        private Dictionary<int, int> _sideStructurePages = new();

        private List<ConfigLevelDetailSection> sections = new();
        private List<ConfigTemplateLevel> allLevels = new();
        /// <summary>
        /// Stays 0 when no user is known. SaveNote refuses to save while it is 0, and notes whose
        /// UserKey equals it get the Delete and extend buttons.
        /// </summary>
        private int currentUserKey = 0;
        private DynamicLevel? currentLevel = null;
        private DynamicRow? currentRow = null;
        /// <summary>
        /// Parent-level rows keyed by level key. GetFieldValue looks fields from other levels up
        /// here by their SourceLevelKey.
        /// </summary>
        private Dictionary<int, DynamicRow> parentRows = new();
        /// <summary>
        /// One entry per qualifying aggregate config, in AggregateOrder. Each entry pairs the
        /// config with the result rows for this record, which may be an empty list.
        /// </summary>
        private List<KeyValuePair<ConfigLevelKeyedAggregate, List<KeyedAggregateResult>>> keyedAggregateSections = new();
        private List<SideStructureResult> sideStructures = new();
        /// <summary>
        /// When non-empty, this message is rendered instead of every side structure.
        /// </summary>
        private string sideStructureError = string.Empty;

        private List<ConfigTileNote> notes = new();

        // Grid position cache — computed once per section on first render,
        // keyed by SectionKey. Never recomputed on subsequent renders.
        private readonly Dictionary<int, Dictionary<int, (int Column, int Row, int ColSpan, int RowSpan)>>
            _gridPosCache = new();

        // -------------------------------------------------------
        // RENDERING
        // -------------------------------------------------------

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are literal constants tied to their place in the source, so the
            // renderer's diff can match frames between renders. Give new elements fresh literal
            // numbers rather than computed ones.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
                titleBuilder.AddContent(2, "Detail View")));
            builder.CloseComponent();

            // breadcrumb
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "breadcrumb-bar");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "breadcrumb-left");

            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "breadcrumb-link");
            // The back link uses browser history rather than a fixed route, so it returns to
            // whichever page opened this one.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddContent(11, "← Back");
            builder.CloseElement();

            // currentLevel is null while loading and when LevelKey is not a level of the template.
            // In both cases the breadcrumb shows only the back link.
            if (currentLevel != null)
            {
                builder.AddMarkupContent(12, "<span>›</span>");
                builder.OpenElement(13, "span");
                builder.AddContent(14, currentLevel.Level.DisplayName);
                builder.CloseElement();
            }

            builder.CloseElement(); // breadcrumb-left
            builder.CloseElement(); // breadcrumb-bar

            if (isLoading)
            {
                builder.AddMarkupContent(15, "<p>Loading...</p>");
            }
            else if (sections.Count == 0 && keyedAggregateSections.Count == 0 && sideStructures.Count == 0)
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "admin-empty");
                builder.OpenElement(18, "p");
                builder.AddContent(19, accessDenied
                    ? "You do not have access to this dashboard."
                    : "No detail layout configured for this level.");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "style", "padding:0 1rem 0 1rem;");

                // detail sections
                foreach (var section in sections.OrderBy(s => s.SectionOrder))
                {
                    builder.OpenElement(22, "div");
                    builder.AddAttribute(23, "class", "dv-section");

                    builder.OpenElement(24, "div");
                    builder.AddAttribute(25, "class", "dv-section-header");
                    builder.OpenElement(26, "strong");
                    builder.AddAttribute(27, "class", "dv-section-title");
                    builder.AddContent(28, section.SectionTitle);
                    builder.CloseElement();
                    builder.CloseElement(); // dv-section-header

                    builder.OpenElement(30, "div");
                    builder.AddAttribute(31, "class", "dv-section-body");
                    builder.OpenElement(32, "div");
                    builder.AddAttribute(33, "class", "dv-field-grid");

                    // Fields are sorted the same way ComputeGridPositions sorts them. DOM order
                    // does not affect placement, because each cell carries explicit grid-column
                    // and grid-row values.
                    foreach (var field in section.Fields.OrderBy(f => f.RowNumber).ThenBy(f => f.FieldOrder))
                    {
                        var value = GetFieldValue(field);
                        var badgeClass = GetStatusBadgeClass(value);
                        var (column, row, colSpan, rowSpan) = GetGridPos(section, field);
                        // For example, column 5, span 4, row 2 and row span 1 give "grid-column:5
                        // / span 4; grid-row:2 / span 1;".
                        var cellStyle = $"grid-column:{column} / span {colSpan}; grid-row:{row} / span {rowSpan};";

                        builder.OpenElement(34, "div");
                        builder.AddAttribute(35, "class", "dv-field-cell");
                        builder.AddAttribute(36, "style", cellStyle);

                        builder.OpenElement(37, "div");
                        builder.AddAttribute(38, "class", "dv-field-label");
                        builder.AddContent(39, field.DisplayName);
                        builder.CloseElement();

                        builder.OpenElement(41, "div");
                        builder.AddAttribute(42, "class", "dv-field-value");
                        // Empty values show a dash. Values matching a known status word get a
                        // coloured badge. Anything else is plain text.
                        if (string.IsNullOrEmpty(value))
                        {
                            builder.AddMarkupContent(43, "<span class=\"dv-empty\">—</span>");
                        }
                        else if (badgeClass != null)
                        {
                            builder.OpenElement(44, "span");
                            builder.AddAttribute(45, "class", "dv-badge " + badgeClass);
                            builder.AddContent(46, value);
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.AddContent(47, value);
                        }
                        builder.CloseElement(); // dv-field-value

                        builder.CloseElement(); // dv-field-cell
                    }

                    builder.CloseElement(); // dv-field-grid
                    builder.CloseElement(); // dv-section-body
                    builder.CloseElement(); // dv-section
                }

                // keyed aggregate sections
                foreach (var (config, results) in keyedAggregateSections)
                {
                    // The header alert uses the per-row IsAlert flags. The footer alert recomputes
                    // from the summed totals with AlertCondition, and an unknown condition gives
                    // false. For rows 10/12 and 20/15 the totals are 30 and 27, so
                    // "Value2ExceedsValue1" is false while the header still shows the alert
                    // because of the first row.
                    var hasAlert = results.Any(r => r.IsAlert);
                    var value1Total = results.Sum(r => r.Value1Total);
                    var value2Total = results.Sum(r => r.Value2Total);
                    var totalAlert = config.AlertCondition switch
                    {
                        "Value2ExceedsValue1" => value2Total > value1Total,
                        "Value2MeetsOrExceedsValue1" => value2Total >= value1Total,
                        "Value2BelowValue1" => value2Total < value1Total,
                        _ => false
                    };

                    builder.OpenElement(48, "div");
                    builder.AddAttribute(49, "class", "dv-section");

                    builder.OpenElement(50, "div");
                    builder.AddAttribute(51, "class", "dv-section-header");
                    builder.AddAttribute(52, "style", "display:flex; align-items:center; gap:0.5rem;");
                    builder.OpenElement(53, "strong");
                    builder.AddAttribute(54, "class", "dv-section-heading");
                    builder.AddContent(55, config.DisplayName);
                    builder.CloseElement();
                    if (hasAlert)
                    {
                        builder.OpenElement(56, "span");
                        builder.AddAttribute(57, "style",
                            "background-color:" + config.AlertColor +
                            "; color:#fff; font-size:0.7rem; padding:0.15rem 0.5rem; border-radius:10px; font-weight:600;");
                        builder.AddContent(58, "⚠ Alert");
                        builder.CloseElement();
                    }
                    builder.CloseElement(); // dv-section-header

                    builder.OpenElement(60, "div");
                    builder.AddAttribute(61, "class", "dv-section-body");

                    // A config with no matching group still gets its own section, with a "No data
                    // available." message.
                    if (!results.Any())
                    {
                        builder.AddMarkupContent(62, "<p class=\"dv-empty\">No data available.</p>");
                    }
                    else
                    {
                        builder.OpenElement(63, "table");
                        builder.AddAttribute(64, "class", "dv-table");

                        builder.OpenElement(65, "thead");
                        builder.OpenElement(66, "tr");
                        builder.AddAttribute(67, "class", "dv-table-head-row");
                        builder.OpenElement(68, "th");
                        builder.AddAttribute(69, "class", "dv-th dv-th-left");
                        builder.AddContent(70, config.KeyFieldName);
                        builder.CloseElement();
                        builder.OpenElement(72, "th");
                        builder.AddAttribute(73, "class", "dv-th dv-th-right");
                        builder.AddContent(74, config.Value1Label);
                        builder.CloseElement();
                        builder.OpenElement(76, "th");
                        builder.AddAttribute(77, "class", "dv-th dv-th-right");
                        builder.AddContent(78, config.Value2Label);
                        builder.CloseElement();
                        builder.AddMarkupContent(80, "<th class=\"dv-th dv-th-center\">Status</th>");
                        builder.CloseElement(); // tr
                        builder.CloseElement(); // thead

                        builder.OpenElement(82, "tbody");
                        // Rows are sorted by KeyValue, so the table order does not depend on the
                        // order the service returns.
                        foreach (var result in results.OrderBy(r => r.KeyValue))
                        {
                            builder.OpenElement(83, "tr");
                            builder.AddAttribute(84, "class", "dv-tr");

                            builder.OpenElement(85, "td");
                            builder.AddAttribute(86, "class", "dv-td dv-td-left");
                            builder.AddContent(87, result.KeyValue);
                            builder.CloseElement();

                            builder.OpenElement(89, "td");
                            builder.AddAttribute(90, "class", "dv-td dv-td-right");
                            // "0.##" prints up to two decimals without trailing zeros: 12.5 stays
                            // "12.5", 3.456 becomes "3.46" and 7 stays "7".
                            builder.AddContent(91, result.Value1Total.ToString("0.##"));
                            builder.CloseElement();

                            builder.OpenElement(93, "td");
                            builder.AddAttribute(94, "style",
                                "padding:0.4rem 0.75rem; text-align:right; color:" +
                                (result.IsAlert ? config.AlertColor : "#333") + ";");
                            builder.AddContent(95, result.Value2Total.ToString("0.##"));
                            builder.CloseElement();

                            builder.OpenElement(97, "td");
                            builder.AddAttribute(98, "class", "dv-td dv-td-center");
                            // The status labels are fixed: an alerted row reads Over, equal totals
                            // read On Target, and any other pair reads Under, whatever
                            // AlertCondition is set.
                            if (result.IsAlert)
                            {
                                builder.OpenElement(99, "span");
                                builder.AddAttribute(100, "style", "color:" + config.AlertColor + "; font-weight:600;");
                                builder.AddContent(101, "🔴 Over");
                                builder.CloseElement();
                            }
                            else if (result.Value2Total == result.Value1Total)
                            {
                                builder.AddMarkupContent(102, "<span style=\"color:#f0a000;\">➡ On Target</span>");
                            }
                            else
                            {
                                builder.AddMarkupContent(103, "<span style=\"color:#26b050;\">✅ Under</span>");
                            }
                            builder.CloseElement(); // td

                            builder.CloseElement(); // tr
                        }
                        builder.CloseElement(); // tbody

                        // The footer uses the same three-way status, but driven by totalAlert and
                        // the summed totals instead of the per-row values.
                        builder.OpenElement(105, "tfoot");
                        builder.OpenElement(106, "tr");
                        builder.AddAttribute(107, "class", "dv-tfoot-row");
                        builder.AddMarkupContent(108, "<td class=\"dv-td dv-td-left dv-tfoot-cell\">Total</td>");

                        builder.OpenElement(109, "td");
                        builder.AddAttribute(110, "class", "dv-td dv-td-right dv-tfoot-cell");
                        builder.AddContent(111, value1Total.ToString("0.##"));
                        builder.CloseElement();

                        builder.OpenElement(113, "td");
                        builder.AddAttribute(114, "class", "dv-td dv-td-right dv-tfoot-cell");
                        builder.AddAttribute(115, "style",
                            "color:" + (totalAlert ? config.AlertColor : "var(--clr-text-2)") + ";");
                        builder.AddContent(116, value2Total.ToString("0.##"));
                        builder.CloseElement();

                        builder.OpenElement(118, "td");
                        builder.AddAttribute(119, "class", "dv-td dv-td-center");
                        if (totalAlert)
                        {
                            builder.OpenElement(120, "span");
                            builder.AddAttribute(121, "style", "color:" + config.AlertColor + "; font-weight:600;");
                            builder.AddContent(122, "🔴 Over");
                            builder.CloseElement();
                        }
                        else if (value2Total == value1Total)
                        {
                            builder.AddMarkupContent(123, "<span style=\"color:#f0a000;\">➡ On Target</span>");
                        }
                        else
                        {
                            builder.AddMarkupContent(124, "<span style=\"color:#26b050;\">✅ Under</span>");
                        }
                        builder.CloseElement(); // td

                        builder.CloseElement(); // tr
                        builder.CloseElement(); // tfoot
                        builder.CloseElement(); // table
                    }

                    builder.CloseElement(); // dv-section-body
                    builder.CloseElement(); // dv-section
                }

                builder.CloseElement(); // padding div
            }

            // notes
            if (!isLoading && !accessDenied)
            {
                builder.OpenElement(125, "div");
                builder.AddAttribute(126, "style", "padding:0 1rem 0 1rem;");
                builder.OpenElement(127, "div");
                builder.AddAttribute(128, "class", "dv-section");
                builder.AddMarkupContent(129,
                    "<div class=\"dv-section-header\"><strong class=\"dv-section-title\">Notes</strong></div>");

                builder.OpenElement(130, "div");
                builder.AddAttribute(131, "class", "dv-section-body");

                if (notes.Count == 0)
                {
                    builder.AddMarkupContent(132,
                        "<p class=\"dv-empty\" style=\"margin:0 0 0.75rem 0;\">No notes yet.</p>");
                }
                else
                {
                    foreach (var note in notes)
                    {
                        // Only the note's author gets the Delete and extend buttons. Other users
                        // see the note read-only.
                        var isOwnNote = note.UserKey == currentUserKey;

                        builder.OpenElement(133, "div");
                        builder.AddAttribute(134, "class", "dv-note-card");

                        builder.OpenElement(135, "div");
                        builder.AddAttribute(136, "class", "dv-note-header");
                        builder.OpenElement(137, "span");
                        builder.AddAttribute(138, "class", "dv-note-user");
                        builder.AddContent(139, note.Username);
                        builder.CloseElement();
                        builder.OpenElement(141, "span");
                        builder.AddAttribute(142, "class", "dv-note-date");
                        // Both dates are converted to local time and shown as day, abbreviated
                        // month and four-digit year.
                        builder.AddContent(143, note.CreatedDate.ToLocalTime().ToString("dd MMM yyyy"));
                        builder.CloseElement();
                        builder.CloseElement(); // dv-note-header

                        builder.OpenElement(145, "p");
                        builder.AddAttribute(146, "class", "dv-note-text");
                        builder.AddContent(147, note.NoteText);
                        builder.CloseElement();

                        builder.OpenElement(149, "div");
                        builder.AddAttribute(150, "class", "dv-note-footer");
                        builder.OpenElement(151, "span");
                        builder.AddAttribute(152, "class", "dv-note-expiry");
                        builder.AddContent(153, "Expires ");
                        builder.AddContent(154, note.ExpiryDate.ToLocalTime().ToString("dd MMM yyyy"));
                        builder.CloseElement();

                        if (isOwnNote)
                        {
                            builder.OpenElement(155, "span");
                            builder.AddAttribute(156, "class", "dv-note-actions");

                            builder.OpenElement(157, "button");
                            builder.AddAttribute(158, "class", "admin-btn-small admin-btn-danger");
                            // Each foreach iteration has its own note variable, so each button's
                            // lambda targets the note it was rendered with.
                            builder.AddAttribute(159, "onclick",
                                EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteNote(note)));
                            builder.AddContent(160, "Delete");
                            builder.CloseElement();

                            builder.OpenElement(162, "button");
                            builder.AddAttribute(163, "class", "admin-btn-small");
                            builder.AddAttribute(164, "onclick",
                                EventCallback.Factory.Create<MouseEventArgs>(this, () => ExtendNote(note)));
                            builder.AddContent(165, "+90 days");
                            builder.CloseElement();

                            builder.CloseElement(); // dv-note-actions
                        }

                        builder.CloseElement(); // dv-note-footer
                        builder.CloseElement(); // dv-note-card
                    }
                }

                builder.OpenElement(166, "textarea");
                builder.AddAttribute(167, "placeholder", "Add a note...");
                builder.AddAttribute(168, "rows", "3");
                builder.AddAttribute(169, "class", "dv-note-textarea");
                // Manual two-way binding. The value is formatted in, the oninput binder writes
                // each keystroke back to newNoteText, and SetUpdatesAttributeName tells the
                // renderer the browser changes "value" so it keeps the two in sync.
                builder.AddAttribute(170, "value", BindConverter.FormatValue(newNoteText));
                builder.AddAttribute(171, "oninput",
                    EventCallback.Factory.CreateBinder(this, (string value) => newNoteText = value, newNoteText));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();

                builder.OpenElement(173, "button");
                builder.AddAttribute(174, "class", "admin-btn");
                builder.AddAttribute(175, "style", "margin-top:0.4rem;");
                // Because newNoteText updates on every input event, the button becomes enabled as
                // soon as non-blank text is typed.
                builder.AddAttribute(176, "disabled", string.IsNullOrWhiteSpace(newNoteText) || isSavingNote);
                builder.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveNote));
                builder.AddContent(178, isSavingNote ? "Saving..." : "Add Note");
                builder.CloseElement();

                builder.CloseElement(); // dv-section-body
                builder.CloseElement(); // dv-section
                builder.CloseElement(); // padding div
            }

            // side structures
            if (!isLoading && !accessDenied && !string.IsNullOrEmpty(sideStructureError))
            {
                builder.OpenElement(179, "div");
                builder.AddAttribute(180, "style", "padding:0 1rem 0 1rem;");
                builder.OpenElement(181, "div");
                builder.AddAttribute(182, "class", "dv-section");
                builder.OpenElement(183, "div");
                builder.AddAttribute(184, "class", "dv-section-body");
                builder.OpenElement(185, "p");
                builder.AddContent(186, sideStructureError);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            if (!isLoading && !accessDenied && sideStructures.Any())
            {
                builder.OpenElement(187, "div");
                builder.AddAttribute(188, "style", "padding:0 1rem 2rem 1rem;");
                foreach (var result in sideStructures)
                    builder.AddContent(189, RenderSideStructure(result));
                builder.CloseElement();
            }
        }

        // -------------------------------------------------------
        // INIT
        // -------------------------------------------------------

        protected override async Task OnInitializedAsync()
        {
            // No signed-in user: mark access denied and stop before any data is loaded.
            var authUser = await AuthState.GetCurrentUserAsync();
            if (authUser == null)
            {
                accessDenied = true;
                isLoading = false;
                return;
            }

            // Template state is initialised with the user's key and admin flag before the
            // per-template access check runs.
            await TemplateState.InitialiseAsync(ConfigService, authUser.UserKey, authUser.IsAdmin);

            // Access requires this TemplateKey to be among the templates the service reports as
            // published for this user.
            var accessibleTemplates = await ConfigService.GetPublishedTemplatesAsync(authUser.UserKey, authUser.IsAdmin);
            if (!accessibleTemplates.Any(t => t.TemplateKey == TemplateKey))
            {
                accessDenied = true;
                isLoading = false;
                return;
            }

            allLevels = await ConfigService.GetTemplateLevelsAsync(TemplateKey);

            var dynamicLevels = await DynamicDataService.GetTemplateLevelsAsync(TemplateKey);
            // An unknown LevelKey stops loading here with every list empty, so the page shows the
            // "No detail layout" message plus an empty notes block.
            currentLevel = dynamicLevels.FirstOrDefault(l => l.Level.LevelKey == LevelKey);
            if (currentLevel == null)
            {
                isLoading = false;
                return;
            }

            // The level's position in the ordered list is how the child level (position + 1) and
            // the parent rows are found.
            var currentLevelIndex = dynamicLevels.IndexOf(currentLevel);
            // The row may be null. LoadKeyedAggregates and LoadSideStructures both return early in
            // that case.
            currentRow = await DynamicDataService.GetSingleRowAsync(TemplateKey, currentLevel, RecordKey);
            parentRows = await DynamicDataService.GetParentRowsAsync(
                TemplateKey, dynamicLevels, currentLevelIndex, RecordKey);

            sections = await ConfigService.GetLevelDetailSectionsAsync(LevelKey);
            // Both loaders depend on currentRow and currentLevel, so they must run after the two
            // calls above.
            await LoadKeyedAggregates(dynamicLevels, currentLevelIndex);
            await LoadSideStructures();

            currentUserKey = authUser?.UserKey ?? 0;
            // Notes are loaded last, for this exact template, level and record triple.
            notes = await ConfigService.GetTileNotesAsync(TemplateKey, LevelKey, RecordKey);
            isLoading = false;
        }

        private async Task LoadSideStructures()
        {
            // Both fields are reset first, so a reload after a failure or a page change never
            // keeps stale results or an old error.
            sideStructures = new List<SideStructureResult>();
            sideStructureError = string.Empty;

            if (currentRow == null || currentLevel == null)
                return;

            try
            {
                // The page map lets the service choose the page for each structure. Every
                // structure is fetched again on each call.
                sideStructures = await DynamicDataService.GetSideStructureDataAsync(
                    TemplateKey, LevelKey, currentRow, _sideStructurePages);
            }
            catch (Exception ex)
            {
                // A failure is logged with the route values. It is then turned into a user-facing
                // message rather than thrown, so the rest of the page still renders.
                Logger.LogError(ex,
                    "LoadSideStructures failed for template {TemplateKey} level {LevelKey} record {RecordKey}",
                    TemplateKey, LevelKey, RecordKey);
                sideStructures = new List<SideStructureResult>();
                sideStructureError = "Additional information for this record could not be loaded.";
            }
        }

        private async Task LoadKeyedAggregates(List<DynamicLevel> dynamicLevels, int currentLevelIndex)
        {
            keyedAggregateSections = new List<KeyValuePair<ConfigLevelKeyedAggregate, List<KeyedAggregateResult>>>();

            if (currentRow == null || currentLevel == null)
                return;

            // Aggregates come only from the level directly below this one. On the last level there
            // is no child and nothing is shown.
            var nextIndex = currentLevelIndex + 1;
            if (nextIndex >= dynamicLevels.Count)
                return;

            var childLevel = dynamicLevels[nextIndex];
            var allConfigs = await ConfigService.GetLevelKeyedAggregatesAsync(childLevel.Level.LevelKey);
            // A config is used only if ShowOnDetail is set and its key and both value field names
            // are non-blank, ordered by AggregateOrder.
            var configs = allConfigs
                .Where(k => k.ShowOnDetail
                    && !string.IsNullOrWhiteSpace(k.KeyFieldName)
                    && !string.IsNullOrWhiteSpace(k.Value1FieldName)
                    && !string.IsNullOrWhiteSpace(k.Value2FieldName))
                .OrderBy(k => k.AggregateOrder)
                .ToList();

            if (!configs.Any())
                return;

            foreach (var config in configs)
            {
                // The service is given a one-row list containing only this record, so the returned
                // groups cover just its children.
                var groups = await DynamicDataService.GetKeyedAggregatesAsync(
                    TemplateKey, currentLevel, childLevel,
                    new List<DynamicRow> { currentRow }, config);
                // Groups are keyed by the parent's primary key as a string. A primary key of 42 is
                // looked up as "42". A missing or null key becomes an empty string, and a missing
                // group becomes an empty result list.
                var primaryKeyValue = currentRow.Fields.TryGetValue(currentLevel.PrimaryKeyField, out var pk) && pk != null
                    ? pk.ToString() ?? string.Empty
                    : string.Empty;
                var results = groups.TryGetValue(primaryKeyValue, out var r)
                    ? r
                    : new List<KeyedAggregateResult>();
                keyedAggregateSections.Add(new KeyValuePair<ConfigLevelKeyedAggregate, List<KeyedAggregateResult>>(config, results));
            }
        }

        private RenderFragment RenderSideStructure(SideStructureResult result)
        {
            // The fragment reads collapsedStructures and _sideStructurePages when it renders, not
            // when it is created, so toggles and page changes show up on the next render. Each
            // fragment has its own sequence-number scope, so nested calls can reuse 0–63.
            return builder =>
            {
                var structure = result.Structure;
                var isCollapsed = collapsedStructures.Contains(structure.SideStructureKey);
                // Only fields flagged ShowInTable become columns, in FieldOrder.
                var visibleFields = structure.Fields
                    .Where(f => f.ShowInTable)
                    .OrderBy(f => f.FieldOrder)
                    .ToList();

                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "dv-section");

                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "dv-section-header dv-section-header-flex"
                    + (structure.IsCollapsible ? " dv-section-header-clickable" : ""));
                if (structure.IsCollapsible)
                    builder.AddAttribute(4, "onclick", EventCallback.Factory.Create(this, () =>
                        ToggleCollapse(structure.SideStructureKey)));

                builder.OpenElement(5, "strong");
                builder.AddAttribute(6, "class", "dv-section-title");
                builder.AddContent(7, structure.DisplayName);
                builder.CloseElement();

                builder.OpenElement(8, "span");
                builder.AddAttribute(9, "class", "dv-section-row-count");
                // Gives "1 row" for one and "rows" otherwise, including "0 rows". TotalRows is the
                // overall count, not the size of the current page.
                builder.AddContent(10, $"{result.TotalRows} row{(result.TotalRows != 1 ? "s" : "")}");
                if (structure.IsCollapsible)
                    builder.AddContent(11, isCollapsed ? " ▸" : " ▾");
                builder.CloseElement();

                builder.CloseElement(); // dv-section-header

                // Collapsing hides the body, including the pager and every nested child structure.
                if (!isCollapsed)
                {
                    builder.OpenElement(12, "div");
                    builder.AddAttribute(13, "class", "dv-section-body");

                    // The no-rows message takes priority over the no-visible-fields message.
                    if (!result.Rows.Any())
                    {
                        builder.OpenElement(14, "p");
                        builder.AddAttribute(15, "class", "dv-empty");
                        builder.AddContent(16, "No records found.");
                        builder.CloseElement();
                    }
                    else if (!visibleFields.Any())
                    {
                        builder.OpenElement(14, "p");
                        builder.AddAttribute(15, "class", "dv-empty");
                        builder.AddContent(16, "No fields configured to show.");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(17, "table");
                        builder.AddAttribute(18, "class", "dv-table");

                        builder.OpenElement(19, "thead");
                        builder.OpenElement(20, "tr");
                        builder.AddAttribute(21, "class", "dv-table-head-row");
                        foreach (var field in visibleFields)
                        {
                            builder.OpenElement(22, "th");
                            builder.AddAttribute(23, "class", "dv-th dv-th-left");
                            builder.AddContent(24, field.DisplayName);
                            builder.CloseElement();
                        }
                        builder.CloseElement(); // tr
                        builder.CloseElement(); // thead

                        builder.OpenElement(25, "tbody");
                        foreach (var row in result.Rows)
                        {
                            builder.OpenElement(26, "tr");
                            builder.AddAttribute(27, "class", "dv-tr");
                            foreach (var field in visibleFields)
                            {
                                // Missing or empty cell values show as a dash.
                                var val = row.GetDisplayString(field.FieldName);
                                builder.OpenElement(28, "td");
                                builder.AddAttribute(29, "class", "dv-td dv-td-left");
                                builder.AddContent(30, string.IsNullOrEmpty(val) ? "—" : val);
                                builder.CloseElement();
                            }
                            builder.CloseElement(); // tr
                        }
                        builder.CloseElement(); // tbody

                        builder.CloseElement(); // table

                        // pagination controls
                        var currentPage = _sideStructurePages.TryGetValue(
                            structure.SideStructureKey, out var p) ? p : 1;
                        var totalPages = (int)Math.Ceiling(result.TotalRows / (double)DynamicDataService.SideStructurePageSize);
                        if (totalPages > 1)
                        {
                            var from = (currentPage - 1) * DynamicDataService.SideStructurePageSize + 1;
                            var to = Math.Min(currentPage * DynamicDataService.SideStructurePageSize, result.TotalRows);
                            builder.OpenElement(50, "div");
                            builder.AddAttribute(51, "style",
                                "display:flex; align-items:center; gap:0.75rem; " +
                                "padding:0.5rem 0 0.25rem 0; font-size:0.8rem; color:#555;");

                            builder.OpenElement(52, "button");
                            builder.AddAttribute(53, "class", "admin-btn-small");
                            builder.AddAttribute(54, "disabled", currentPage <= 1);
                            // The target page is captured in a local at render time. The disabled
                            // bounds keep clicks within 1 to totalPages.
                            var prevPage = currentPage - 1;
                            builder.AddAttribute(55, "onclick",
                                EventCallback.Factory.Create(this, () =>
                                    NavigateSideStructurePage(structure.SideStructureKey, prevPage)));
                            builder.AddContent(56, "← Prev");
                            builder.CloseElement();

                            builder.OpenElement(57, "span");
                            builder.AddContent(58, $"{from}–{to} of {result.TotalRows}");
                            builder.CloseElement();

                            builder.OpenElement(59, "button");
                            builder.AddAttribute(60, "class", "admin-btn-small");
                            builder.AddAttribute(61, "disabled", currentPage >= totalPages);
                            var nextPage = currentPage + 1;
                            builder.AddAttribute(62, "onclick",
                                EventCallback.Factory.Create(this, () =>
                                    NavigateSideStructurePage(structure.SideStructureKey, nextPage)));
                            builder.AddContent(63, "Next →");
                            builder.CloseElement();

                            builder.CloseElement(); // pagination div
                        }
                    }

                    // Children are drawn after this structure's table inside the same body, even
                    // when this structure has no rows.
                    foreach (var child in result.Children)
                    {
                        var childFragment = RenderSideStructure(child);
                        builder.OpenElement(31, "div");
                        builder.AddAttribute(32, "style", "margin-top:1rem;");
                        builder.AddContent(33, childFragment);
                        builder.CloseElement();
                    }

                    builder.CloseElement(); // dv-section-body
                }

                builder.CloseElement(); // dv-section
            };
        }

        private void ToggleCollapse(int sideStructureKey)
        {
            // Flips the key's membership. The click goes through an EventCallback, which triggers
            // the re-render.
            if (collapsedStructures.Contains(sideStructureKey))
                collapsedStructures.Remove(sideStructureKey);
            else
                collapsedStructures.Add(sideStructureKey);
        }

        private async Task NavigateSideStructurePage(int sideStructureKey, int newPage)
        {
            // Other structures keep their stored pages, because the whole map is sent on the
            // reload that follows.
            _sideStructurePages[sideStructureKey] = newPage;
            await LoadSideStructures(); // re-loads all side structures
            StateHasChanged();
        }

        // -------------------------------------------------------
        // LAYOUT HELPERS
        // -------------------------------------------------------

        private Dictionary<int, (int Column, int Row, int ColSpan, int RowSpan)>
            ComputeGridPositions(List<ConfigLevelDetailSectionField> fields)
        {
            // Packs fields into a grid where 100 percent width equals 20 columns. Fields are
            // placed in row and order sequence, each at the leftmost free span of its start row,
            // and the result is keyed by SectionFieldKey.
            var positions = new Dictionary<int, (int, int, int, int)>();
            // For each grid row, the half-open column ranges [start, end) already taken by earlier
            // fields.
            var occupied = new Dictionary<int, List<(int Start, int End)>>();

            void Reserve(int row, int colStart, int colEnd)
            {
                if (!occupied.ContainsKey(row))
                    occupied[row] = new List<(int, int)>();
                occupied[row].Add((colStart, colEnd));
            }

            // Return the leftmost column on this row where colSpan columns fit without touching any
            // earlier reservation. The scan jumps to the end of any range overlapping the span and
            // rescans until nothing conflicts. For example, reserved [1,11) and [11,15) give 15.
            int FirstFreeCol(int row, int colSpan)
            {
                var reserved = occupied.TryGetValue(row, out var r)
                    ? r : new List<(int, int)>();
                int col = 1;
                bool conflict = true;
                // col only grows, and each conflict jumps it strictly forward, so the loop ends.
                // Nothing caps col at 20, so a row whose widths total more than 100 percent pushes
                // later fields past column 20.
                while (conflict)
                {
                    conflict = false;
                    foreach (var (start, end) in reserved)
                    {
                        // Half-open overlap test. With col 11, span 4 and reserved [1,11), 11 < 11
                        // is false, so there is no conflict.
                        if (col < end && col + colSpan > start)
                        {
                            col = end;
                            conflict = true;
                        }
                    }
                }
                return col;
            }

            var ordered = fields
                .OrderBy(f => f.RowNumber)
                .ThenBy(f => f.FieldOrder)
                .ToList();

            foreach (var f in ordered)
            {
                // Integer division: 50 percent gives 10 columns, 33 gives 6, and 4 gives 0, which
                // is raised to 1.
                int colSpan = Math.Max(1, f.ColumnWidthPercent / 5);
                int rowSpan = Math.Max(1, f.RowSpan);
                int baseRow = f.RowNumber;

                int startCol = FirstFreeCol(baseRow, colSpan);

                // A duplicate SectionFieldKey overwrites the earlier entry, but that field's
                // columns stay reserved.
                positions[f.SectionFieldKey] = (startCol, baseRow, colSpan, rowSpan);

                // The same columns are reserved on every spanned row. A field at row 1 with row
                // span 2 in columns 1–10 makes a 50 percent field on row 2 start at column 11.
                for (int r = baseRow; r < baseRow + rowSpan; r++)
                    Reserve(r, startCol, startCol + colSpan);
            }

            return positions;
        }

        private (int Column, int Row, int ColSpan, int RowSpan) GetGridPos(
            ConfigLevelDetailSection section,
            ConfigLevelDetailSectionField field)
        {
            // The section's positions are computed on first use and then reused. The cache is
            // never cleared, so edits to section.Fields after that are not reflected.
            if (!_gridPosCache.TryGetValue(section.SectionKey, out var positions))
            {
                positions = ComputeGridPositions(section.Fields);
                _gridPosCache[section.SectionKey] = positions;
            }
            // A field missing from the computed map falls back to full width (20 columns) on its
            // own row.
            return positions.TryGetValue(field.SectionFieldKey, out var pos)
                ? pos
                : (1, field.RowNumber, 20, 1);
        }

        /// <summary>
        /// The match is on trimmed, case-sensitive text: " Blocked " gives the danger class, while
        /// "blocked" gives null and renders as plain text.
        /// </summary>
        private static string? GetStatusBadgeClass(string value) => value.Trim() switch
        {
            "On Track" or "Complete" or "Approved" or "Completed"
                or "Closed" or "Active" or "Low" => "dv-badge-success",

            "Medium" or "Watch" or "Monitoring" or "Mitigating"
                or "In Progress" or "On Hold" or "Delayed"
                or "Pending" => "dv-badge-warning",

            "Rejected" or "Critical" or "At Risk" or "Blocked"
                or "Overdue" or "High" => "dv-badge-danger",

            "Inactive" or "Deferred" or "Draft" or "Not Started"
                or "Open" => "dv-badge-neutral",

            _ => null
        };

        // -------------------------------------------------------
        // VALUE RESOLUTION
        // -------------------------------------------------------

        private string GetFieldValue(ConfigLevelDetailSectionField field)
        {
            // Fields of this level come from currentRow. When currentRow is null, the lookup falls
            // through to parentRows under the same level key.
            if (field.SourceLevelKey == LevelKey && currentRow != null)
                return currentRow.GetDisplayString(field.FieldName);

            if (parentRows.TryGetValue(field.SourceLevelKey, out var parentRow))
                return parentRow.GetDisplayString(field.FieldName);

            // Unresolved fields return empty, which the grid shows as a dash.
            return string.Empty;
        }

        // -------------------------------------------------------
        // NOTES
        // -------------------------------------------------------

        private async Task SaveNote()
        {
            // Blank text or an unknown user makes this a no-op.
            if (string.IsNullOrWhiteSpace(newNoteText) || currentUserKey == 0)
                return;

            // Set before the await so the button disables during the save.
            isSavingNote = true;

            // The text is trimmed. The note's key, dates and username are not set here, which is
            // why the list is reloaded afterwards.
            await ConfigService.SaveTileNoteAsync(new ConfigTileNote
            {
                TemplateKey = TemplateKey,
                LevelKey = LevelKey,
                RecordKey = RecordKey,
                UserKey = currentUserKey,
                NoteText = newNoteText.Trim()
            });

            // Clearing the field empties the textarea on the next render.
            newNoteText = "";
            notes = await ConfigService.GetTileNotesAsync(TemplateKey, LevelKey, RecordKey);

            isSavingNote = false;
        }

        private async Task ExtendNote(ConfigTileNote note)
        {
            // The list is reloaded so the expiry date set by the service is shown.
            await ConfigService.ExtendTileNoteAsync(note.NoteKey);
            notes = await ConfigService.GetTileNotesAsync(TemplateKey, LevelKey, RecordKey);
        }

        private async Task DeleteNote(ConfigTileNote note)
        {
            // The list is reloaded rather than the note removed locally, so the view matches what
            // the service now returns.
            await ConfigService.DeleteTileNoteAsync(note.NoteKey);
            notes = await ConfigService.GetTileNotesAsync(TemplateKey, LevelKey, RecordKey);
        }

        // -------------------------------------------------------
        // NAVIGATION
        // -------------------------------------------------------

        private void GoBack()
        {
            // The JS call is fire-and-forget. Discarding the task lets the click handler return
            // without waiting for navigation.
            _ = JS.InvokeVoidAsync("history.back");
        }
    }
}
