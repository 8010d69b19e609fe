/*
 * Renders an admin page that lists every dashboard template as a collapsible section. Each section
 * shows the template's measure count and a table of its levels, with per-level counts of
 * indicators, filters, keyed aggregates and computed fields, plus buttons that open the editor
 * page for each. OnInitializedAsync fills the count dictionaries once, call by call, keyed by
 * template or level key. BuildRenderTree then reads only those dictionaries, the template list and
 * the expandedTemplates set. Clicking a header changes expandedTemplates, and the event callback
 * re-renders the component; a template can be opened in advance through the "expanded" query
 * parameter.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages.Admin
{
    /// <summary>
    /// Besides this policy attribute, BuildRenderTree checks AuthState itself and renders an
    /// access-denied panel when the user is not logged in or lacks designer access.
    /// </summary>
    [Authorize(Policy = "DesignerAccess")]
    [Route("/admin/analysis")]
    public class Analysisdesigner : ComponentBase
    {
        /// <summary>
        /// The null! initialisers only silence nullable warnings; the DI container assigns injected
        /// properties before any lifecycle method runs.
        /// </summary>
        [Inject] private AppAuthStateProvider AuthState { get; set; } = null!;
        [Inject] private NavigationManager Navigation { get; set; } = null!;
        [Inject] private ConfigService ConfigService { get; set; } = null!;
        [Inject] private TooltipTextService TooltipTextSvc { get; set; } = null!;
        [Inject] private IJSRuntime JS { get; set; } = null!;

        /// <summary>
        /// Stays true until OnInitializedAsync finishes. ComponentBase renders once at the first
        /// incomplete await, so that render shows the loading text instead of a partly filled
        /// table.
        /// </summary>
        private bool isLoading = true;
        private List<ConfigDashboardTemplate> templates = new();
        /// <summary>
        /// Levels per template key, filled in OnInitializedAsync; a template with no entry here
        /// renders as having zero levels.
        /// </summary>
        private Dictionary<int, List<ConfigTemplateLevel>> levelsByTemplate = new();
        /// <summary>
        /// These count maps are keyed by level key, not template key, and hold how many items the
        /// matching ConfigService call returned; a missing key is read as 0 when rendering.
        /// </summary>
        private Dictionary<int, int> indicatorCounts = new();
        private Dictionary<int, int> aggregateCounts = new();
        private Dictionary<int, int> filterCounts = new();
        private Dictionary<int, int> keyedCounts = new();
        /// <summary>
        /// Keyed by template key, unlike the level-keyed maps above it.
        /// </summary>
        private Dictionary<int, int> measureCounts = new();
        private Dictionary<int, int> computedCounts = new();
        /// <summary>
        /// Template keys whose sections are open; BuildRenderTree checks it both for the chevron
        /// glyph and for whether the measures row and level table are emitted.
        /// </summary>
        private HashSet<int> expandedTemplates = new();

        /// <summary>
        /// Builds a header info marker whose text comes from the tooltip service under the given
        /// key. When that text is null or empty nothing is emitted, so a missing tooltip entry
        /// leaves the header without an icon. The text goes into a data-info attribute, and only
        /// the ⓘ glyph is visible content.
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
        /// Bound from the query string as ?expanded=N. The default 0, or any non-positive value,
        /// pre-opens nothing, and a key that matches no loaded template also opens nothing, because
        /// rendering only checks Contains for real templates.
        /// </summary>
        [SupplyParameterFromQuery(Name = "expanded")]
        public int ExpandedTemplate { get; set; } = 0;

        /// <summary>
        /// Builds the page by hand with RenderTreeBuilder. Each sequence number is a constant tied
        /// to its source position so the renderer can diff one render against the next; inside the
        /// loops the same numbers repeat for every template and level, which is how repeated
        /// content is numbered. Every OpenElement needs a matching CloseElement on the same branch,
        /// which is why the access-denied path returns before the container div is opened.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // PageTitle takes its content as a ChildContent render fragment, so the title text is
            // wrapped in a lambda.
            RenderFragment title = titleBuilder => titleBuilder.AddContent(2, "Analysis Designer");
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", title);
            builder.CloseComponent();

            // Placed after the title so the denied page still sets the browser title. Returning
            // here skips both the container and its closing call at the end of the method.
            if (!AuthState.IsLoggedIn || !AuthState.HasDesignerAccess)
            {
                builder.AddMarkupContent(3, "<div class=\"login-container\"><div class=\"login-box\"><h2>Access Denied</h2>\n            <p>You do not have permission to access this area.</p>\n            <p style=\"font-size:0.85rem; color:#888; margin-top:0.5rem;\">Contact your administrator to request access.</p></div></div>");
                return;
            }

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "admin-container");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "admin-page-header");
            builder.AddMarkupContent(8, "<div><h2>Analysis Designer</h2>\n                <p class=\"admin-welcome\">Configure filters, indicators, analysis rules and computed fields per level, plus measures per template</p></div>\n            ");
            builder.OpenElement(9, "div");
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "class", "admin-btn-secondary");
            builder.AddAttribute(12, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
            // Passing this as the receiver makes the component re-render after the handler runs;
            // the same holds for every onclick below.
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddMarkupContent(14, "← Back");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // There are three states: still loading, loaded with no templates, or the template
            // list. The count dictionaries are complete only once isLoading is false.
            if (isLoading)
            {
                builder.AddMarkupContent(15, "<p>Loading...</p>");
            }
            else if (templates.Count == 0)
            {
                builder.AddMarkupContent(16, "<p class=\"admin-empty\">No templates found. An admin must create a template and levels first.</p>");
            }
            else
            {
                foreach (var template in templates)
                {
                    // Falls back to an empty list, so a template without a levels entry shows 0
                    // levels and the no-levels message instead of throwing.
                    var levels = levelsByTemplate.TryGetValue(template.TemplateKey, out var found)
                        ? found
                        : new List<ConfigTemplateLevel>();

                    builder.OpenElement(17, "div");
                    builder.AddAttribute(18, "class", "admin-behaviour-template");

                    builder.OpenElement(19, "div");
                    builder.AddAttribute(20, "class", "admin-behaviour-template-header");
                    // The whole header row toggles the section. The lambda captures this
                    // iteration's template, and C# foreach variables are fresh per iteration, so
                    // each header toggles its own key.
                    builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleTemplate(template.TemplateKey)));
                    builder.OpenElement(22, "span");
                    builder.AddAttribute(23, "class", "admin-behaviour-chevron");
                    // ▾ marks an open section and ▸ a closed one.
                    builder.AddContent(24, expandedTemplates.Contains(template.TemplateKey) ? "▾" : "▸");
                    builder.CloseElement();
                    builder.AddMarkupContent(25, "\n                        ");
                    builder.OpenElement(26, "h3");
                    builder.AddContent(27, template.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(28, "\n                        ");
                    builder.OpenElement(29, "span");
                    builder.AddAttribute(30, "class", "admin-behaviour-level-count");
                    // Pluralises by count: 0 gives "0 levels", 1 gives "1 level", 3 gives "3
                    // levels".
                    builder.AddContent(31, levels.Count);
                    builder.AddContent(32, " level");
                    builder.AddContent(33, levels.Count != 1 ? "s" : "");
                    builder.CloseElement();
                    builder.CloseElement();

                    // Collapsed templates render only the header; the measures row and level table
                    // are emitted only for keys in expandedTemplates.
                    if (expandedTemplates.Contains(template.TemplateKey))
                    {
                        // Template measure count, read as 0 when the template has no entry.
                        var measureCount = measureCounts.TryGetValue(template.TemplateKey, out var mc) ? mc : 0;

                        builder.OpenElement(34, "div");
                        builder.AddAttribute(35, "style", "padding:0.5rem 1rem 0.5rem 2.5rem; display:flex; align-items:center; gap:0.75rem; border-bottom:1px solid #2a2a2a;");
                        builder.AddMarkupContent(36, "<span style=\"font-size:0.85rem; color:#888;\">Template measures:</span>");
                        // For example, 4 measures render as "✓ 4 configured", while zero renders
                        // the grey "None".
                        if (measureCount > 0)
                        {
                            builder.OpenElement(37, "span");
                            builder.AddAttribute(38, "style", "color:#26b050; font-size:0.85rem;");
                            builder.AddMarkupContent(39, "✓ ");
                            builder.AddContent(40, measureCount);
                            builder.AddContent(41, " configured");
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.AddMarkupContent(42, "<span style=\"color:#aaa; font-size:0.85rem;\">None</span>");
                        }
                        builder.OpenElement(43, "button");
                        builder.AddAttribute(44, "class", "admin-btn-small");
                        builder.AddAttribute(45, "data-tooltip", TooltipTextSvc.Get("AD_ConfigureMeasures"));
                        builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToMeasures(template.TemplateKey)));
                        builder.AddContent(47, "Configure Measures");
                        builder.CloseElement();
                        builder.CloseElement();

                        // Shown only inside an expanded template; the header's level count already
                        // reads 0 in this case.
                        if (levels.Count == 0)
                        {
                            builder.AddMarkupContent(48, "<p class=\"admin-empty\" style=\"padding-left:2rem;\">No levels configured for this template.</p>");
                        }
                        else
                        {
                            builder.OpenElement(49, "div");
                            builder.AddAttribute(50, "class", "admin-table");
                            builder.OpenElement(51, "table");

                            builder.OpenElement(52, "thead");
                            builder.OpenElement(53, "tr");
                            builder.AddMarkupContent(54, "<th>Level</th>\n                                            ");
                            builder.AddMarkupContent(55, "<th>Table</th>\n                                            ");
                            builder.AddMarkupContent(56, "<th style=\"text-align:center;\">Indicators</th>\n                                            ");
                            builder.AddMarkupContent(57, "<th style=\"text-align:center;\">Filters</th>\n                                            ");
                            // The Analysis and Computed headers are built as elements rather than
                            // markup strings because each holds an InfoIcon fragment, which may
                            // render nothing.
                            builder.OpenElement(58, "th");
                            builder.AddAttribute(59, "style", "text-align:center;");
                            builder.AddContent(60, "Analysis ");
                            builder.AddContent(61, InfoIcon("AD_InfoAnalysis"));
                            builder.CloseElement();
                            builder.AddMarkupContent(62, "\n                                            ");
                            builder.OpenElement(63, "th");
                            builder.AddAttribute(64, "style", "text-align:center;");
                            builder.AddContent(65, "Computed ");
                            builder.AddContent(66, InfoIcon("AD_InfoComputed"));
                            builder.CloseElement();
                            builder.AddMarkupContent(67, "\n                                            ");
                            builder.AddMarkupContent(68, "<th>Actions</th>");
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.AddMarkupContent(69, "\n                                    ");

                            builder.OpenElement(70, "tbody");
                            // Rows are sorted by LevelOrder at render time; the stored lists keep
                            // the order ConfigService returned.
                            foreach (var level in levels.OrderBy(l => l.LevelOrder))
                            {
                                // Each lookup defaults to 0, so a level absent from a map shows a
                                // dash rather than failing. The four counts feed the Indicators,
                                // Filters, Analysis and Computed columns in that order.
                                var indicatorCount = indicatorCounts.TryGetValue(level.LevelKey, out var ic) ? ic : 0;
                                var filterCount = filterCounts.TryGetValue(level.LevelKey, out var fc) ? fc : 0;
                                var keyedCount = keyedCounts.TryGetValue(level.LevelKey, out var kc) ? kc : 0;
                                var computedCount = computedCounts.TryGetValue(level.LevelKey, out var cc) ? cc : 0;

                                builder.OpenElement(71, "tr");
                                builder.OpenElement(72, "td");
                                builder.AddContent(73, level.DisplayName);
                                builder.CloseElement();
                                builder.AddMarkupContent(74, "\n                                                ");
                                // Shows the level's source as schema.table; for example, schema
                                // "sales" and table "Orders" give "sales.Orders".
                                builder.OpenElement(75, "td");
                                builder.AddContent(76, level.SchemaName);
                                builder.AddContent(77, ".");
                                builder.AddContent(78, level.TableName);
                                builder.CloseElement();
                                builder.AddMarkupContent(79, "\n                                                ");

                                builder.OpenElement(80, "td");
                                builder.AddAttribute(81, "style", "text-align:center;");
                                // All four count cells follow the same pattern: 0 shows a grey
                                // dash, and any other value shows a green tick followed by the
                                // number in small grey text, so 3 gives "✓ 3".
                                if (indicatorCount == 0)
                                {
                                    builder.AddMarkupContent(82, "<span style=\"color:#aaa;\">—</span>");
                                }
                                else
                                {
                                    builder.AddMarkupContent(83, "<span style=\"color:#26b050;\">✓</span> ");
                                    builder.OpenElement(84, "span");
                                    builder.AddAttribute(85, "style", "font-size:0.75rem;color:#888;margin-left:2px;");
                                    builder.AddContent(86, indicatorCount);
                                    builder.CloseElement();
                                }
                                builder.CloseElement();
                                builder.AddMarkupContent(87, "\n                                                ");

                                builder.OpenElement(88, "td");
                                builder.AddAttribute(89, "style", "text-align:center;");
                                if (filterCount == 0)
                                {
                                    builder.AddMarkupContent(90, "<span style=\"color:#aaa;\">—</span>");
                                }
                                else
                                {
                                    builder.AddMarkupContent(91, "<span style=\"color:#26b050;\">✓</span> ");
                                    builder.OpenElement(92, "span");
                                    builder.AddAttribute(93, "style", "font-size:0.75rem;color:#888;margin-left:2px;");
                                    builder.AddContent(94, filterCount);
                                    builder.CloseElement();
                                }
                                builder.CloseElement();
                                builder.AddMarkupContent(95, "\n                                                ");

                                // The Analysis column shows the keyed-aggregate count, matching
                                // the Analysis button, which opens the keyedaggregates page.
                                builder.OpenElement(96, "td");
                                builder.AddAttribute(97, "style", "text-align:center;");
                                if (keyedCount == 0)
                                {
                                    builder.AddMarkupContent(98, "<span style=\"color:#aaa;\">—</span>");
                                }
                                else
                                {
                                    builder.AddMarkupContent(99, "<span style=\"color:#26b050;\">✓</span> ");
                                    builder.OpenElement(100, "span");
                                    builder.AddAttribute(101, "style", "font-size:0.75rem;color:#888;margin-left:2px;");
                                    builder.AddContent(102, keyedCount);
                                    builder.CloseElement();
                                }
                                builder.CloseElement();
                                builder.AddMarkupContent(103, "\n                                                ");

                                builder.OpenElement(104, "td");
                                builder.AddAttribute(105, "style", "text-align:center;");
                                if (computedCount == 0)
                                {
                                    builder.AddMarkupContent(106, "<span style=\"color:#aaa;\">—</span>");
                                }
                                else
                                {
                                    builder.AddMarkupContent(107, "<span style=\"color:#26b050;\">✓</span> ");
                                    builder.OpenElement(108, "span");
                                    builder.AddAttribute(109, "style", "font-size:0.75rem;color:#888;margin-left:2px;");
                                    builder.AddContent(110, computedCount);
                                    builder.CloseElement();
                                }
                                builder.CloseElement();
                                builder.AddMarkupContent(111, "\n                                                ");

                                // Five buttons per row, each opening an editor page for this
                                // template and level.
                                builder.OpenElement(112, "td");
                                builder.OpenElement(113, "button");
                                builder.AddAttribute(114, "class", "admin-btn-small");
                                builder.AddAttribute(115, "data-tooltip", TooltipTextSvc.Get("AD_ConfigureFilters"));
                                // Both keys are captured from the current loop iterations, so each
                                // row's buttons target that row's template and level.
                                builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToFilters(template.TemplateKey, level.LevelKey)));
                                builder.AddContent(117, "Filters");
                                builder.CloseElement();
                                builder.AddMarkupContent(118, "\n                                                    ");
                                builder.OpenElement(119, "button");
                                builder.AddAttribute(120, "class", "admin-btn-small");
                                builder.AddAttribute(121, "data-tooltip", TooltipTextSvc.Get("AD_ConfigureIndicators"));
                                builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToIndicators(template.TemplateKey, level.LevelKey)));
                                builder.AddContent(123, "Indicators");
                                builder.CloseElement();
                                builder.AddMarkupContent(124, "\n                                                    ");
                                builder.OpenElement(125, "button");
                                builder.AddAttribute(126, "class", "admin-btn-small");
                                builder.AddAttribute(127, "data-tooltip", TooltipTextSvc.Get("AD_ConfigureAnalysis"));
                                builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToKeyed(template.TemplateKey, level.LevelKey)));
                                builder.AddContent(129, "Analysis");
                                builder.CloseElement();
                                builder.AddMarkupContent(130, "\n                                                    ");
                                builder.OpenElement(131, "button");
                                builder.AddAttribute(132, "class", "admin-btn-small");
                                builder.AddAttribute(133, "data-tooltip", TooltipTextSvc.Get("AD_ConfigureComputed"));
                                builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToComputedFields(template.TemplateKey, level.LevelKey)));
                                builder.AddContent(135, "Computed");
                                builder.CloseElement();
                                builder.AddMarkupContent(136, "\n                                                    ");
                                builder.OpenElement(137, "button");
                                builder.AddAttribute(138, "class", "admin-btn-small");
                                builder.AddAttribute(139, "data-tooltip", TooltipTextSvc.Get("AD_ConfigureAggregates"));
                                builder.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToAggregates(template.TemplateKey, level.LevelKey)));
                                builder.AddContent(141, "Aggregates");
                                builder.CloseElement();
                                builder.CloseElement();
                                builder.CloseElement();
                            }
                            // Closes tbody, then the table and the admin-table div below.
                            builder.CloseElement();

                            builder.CloseElement();
                            builder.CloseElement();
                        }
                    }

                    // Closes the per-template div opened at the top of the loop body, for
                    // collapsed and expanded templates alike.
                    builder.CloseElement();
                }
            }

            // Closes the admin-container div opened after the access check.
            builder.CloseElement();
        }

        /// <summary>
        /// Loads everything the page shows in one pass, with tooltip text loaded before the
        /// template data. Calls are awaited one after another: for T templates with L levels each
        /// this makes 1 + T×(2 + 5L) ConfigService calls, so 2 templates with 3 levels each give 1
        /// + 2×17 = 35.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await TooltipTextSvc.EnsureLoadedAsync();
            templates = await ConfigService.GetAllTemplatesAsync();

            // Added before the loop. When there is exactly one template, that template is added as
            // well, and the HashSet ignores the duplicate if both are the same key.
            if (ExpandedTemplate > 0)
                expandedTemplates.Add(ExpandedTemplate);

            foreach (var template in templates)
            {
                var levels = await ConfigService.GetTemplateLevelsAsync(template.TemplateKey);
                levelsByTemplate[template.TemplateKey] = levels;

                // Each level gets five lookups. Only the Count of each returned list is kept, and
                // the lists themselves are not stored.
                foreach (var level in levels)
                {
                    var indicators = await ConfigService.GetFieldIndicatorsAsync(level.LevelKey);
                    indicatorCounts[level.LevelKey] = indicators.Count;

                    var aggregates = await ConfigService.GetLevelAggregatesAsync(level.LevelKey);
                    aggregateCounts[level.LevelKey] = aggregates.Count;

                    var filters = await ConfigService.GetLevelFiltersAsync(level.LevelKey);
                    filterCounts[level.LevelKey] = filters.Count;

                    var keyed = await ConfigService.GetLevelKeyedAggregatesAsync(level.LevelKey);
                    keyedCounts[level.LevelKey] = keyed.Count;

                    var computedFields = await ConfigService.GetLevelComputedFieldsAsync(level.LevelKey);
                    computedCounts[level.LevelKey] = computedFields.Count;
                }

                // Measures belong to the template, not to a level, so they are fetched once per
                // template after its levels.
                var measures = await ConfigService.GetTemplateMeasuresAsync(template.TemplateKey);
                measureCounts[template.TemplateKey] = measures.Count;

                // Auto-expand if only one template
                if (templates.Count == 1)
                    expandedTemplates.Add(template.TemplateKey);
            }

            // Set only after every call above has returned; if any call throws, the flag stays
            // true and the page keeps showing the loading text.
            isLoading = false;
        }

        /// <summary>
        /// Flips the key's membership in expandedTemplates; the re-render comes from the event
        /// callback that invokes it, not from here.
        /// </summary>
        private void ToggleTemplate(int templateKey)
        {
            if (expandedTemplates.Contains(templateKey))
                expandedTemplates.Remove(templateKey);
            else
                expandedTemplates.Add(templateKey);
        }

        /// <summary>
        /// Each navigation helper builds an editor route from the keys and appends returnExpanded
        /// set to the template key, so the target page receives which template this list had open.
        /// </summary>
        private void GoToIndicators(int templateKey, int levelKey) =>
            Navigation.NavigateTo($"/admin/templates/{templateKey}/levels/{levelKey}/indicators?returnExpanded={templateKey}");

        private void GoToAggregates(int templateKey, int levelKey) =>
            Navigation.NavigateTo($"/admin/templates/{templateKey}/levels/{levelKey}/aggregates?returnExpanded={templateKey}");

        private void GoToMeasures(int templateKey) =>
            Navigation.NavigateTo($"/admin/templates/{templateKey}/measures?returnExpanded={templateKey}");
        private void GoToFilters(int templateKey, int levelKey) =>
            Navigation.NavigateTo($"/admin/templates/{templateKey}/levels/{levelKey}/filters?returnExpanded={templateKey}");
        private void GoToKeyed(int templateKey, int levelKey) =>
            Navigation.NavigateTo($"/admin/templates/{templateKey}/levels/{levelKey}/keyedaggregates?returnExpanded={templateKey}");
        private void GoToComputedFields(int templateKey, int levelKey) =>
                    Navigation.NavigateTo($"/admin/templates/{templateKey}/levels/{levelKey}/computedfields?returnExpanded={templateKey}");
        /// <summary>
        /// Steps back in browser history through JS interop; the returned task is discarded, so the
        /// click handler completes without waiting for the browser.
        /// </summary>
        private void GoBack() => _ = JS.InvokeVoidAsync("history.back");
    }
}
