/*
 * Admin page, built by hand on a RenderTreeBuilder, that lists dashboard templates as collapsible
 * panels; each open panel has a table of the template's levels with their detail-section counts
 * and a button into the layout designer for that level. OnInitializedAsync fills the fields first:
 * templates, then each template's levels, then each level's section count, and it also decides
 * which panels start open. BuildRenderTree only reads those fields, so all data work happens
 * before the full view renders. Clicking a header changes expandedTemplates through
 * ToggleTemplate, and the component redraws after the handler returns.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages.Admin;

[Authorize(Policy = "DesignerAccess")]
[Route("/admin/pagedesigner")]
public class Pagedesigner : ComponentBase
{
    /// <summary>
    /// Besides the policy on the route, the render checks login and designer access here, and
    /// GoBack also uses it to pick a destination.
    /// </summary>
    [Inject] private AppAuthStateProvider AuthState { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ConfigService ConfigService { get; set; } = null!;
    [Inject] private TooltipTextService TooltipTextSvc { get; set; } = null!;

    /// <summary>
    /// Bound from the "expanded" query string value; stays 0 when it is absent, which opens no
    /// panel.
    /// </summary>
    [SupplyParameterFromQuery(Name = "expanded")]
    public int ExpandedTemplate { get; set; }

    private bool isLoading = true;
    private List<ConfigDashboardTemplate> templates = new();
    /// <summary>
    /// Keyed by TemplateKey; filled once per template during initialization.
    /// </summary>
    private Dictionary<int, List<ConfigTemplateLevel>> levelsByTemplate = new();
    private Dictionary<int, int> sectionCounts = new(); // levelKey → count
    /// <summary>
    /// Holds the TemplateKeys of open panels; a key for a template that is not listed has no
    /// effect.
    /// </summary>
    private HashSet<int> expandedTemplates = new();

    /// <summary>
    /// Sequence numbers are fixed literals, so Blazor's diff matches elements by their place in
    /// this method; inside the loops the same numbers repeat for each item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Page Designer")));
        builder.CloseComponent();

        // If either check fails, only the page title and the denial message are emitted, and
        // nothing below runs.
        if (!AuthState.IsLoggedIn || !AuthState.HasDesignerAccess)
        {
            builder.AddMarkupContent(3,
                "<div class=\"login-container\"><div class=\"login-box\"><h2>Access Denied</h2>\n            <p>You do not have permission to access this area.</p>\n            <p style=\"font-size:0.85rem; color:#888; margin-top:0.5rem;\">Contact your administrator to request access.</p></div></div>");
            return;
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "admin-container");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "admin-page-header");
        builder.AddMarkupContent(8,
            "<div><h2>Page Designer</h2>\n                <p class=\"admin-welcome\">Design the detail view layout for each level</p></div>\n            ");
        builder.OpenElement(9, "div");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "admin-btn-secondary");
        builder.AddAttribute(12, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddMarkupContent(14, "← Back");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // isLoading stays true until OnInitializedAsync finishes, so any render during its awaits
        // shows this placeholder.
        if (isLoading)
        {
            builder.AddMarkupContent(15, "<p>Loading...</p>");
        }
        else if (templates.Count == 0)
        {
            builder.AddMarkupContent(16, "<p class=\"admin-empty\">No templates found. Create a template and levels first.</p>");
        }
        else
        {
            foreach (var template in templates)
            {
                // Falls back to an empty list, which then shows the "No levels configured" message
                // once the panel is open.
                var levels = levelsByTemplate.TryGetValue(template.TemplateKey, out var found)
                    ? found
                    : new List<ConfigTemplateLevel>();
                var isExpanded = expandedTemplates.Contains(template.TemplateKey);

                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "admin-behaviour-template");

                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "admin-behaviour-template-header");
                // The lambda captures this iteration's template, so each header toggles only its
                // own key; passing this as receiver makes the component re-render after the
                // toggle.
                builder.AddAttribute(21, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleTemplate(template.TemplateKey)));
                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", "admin-behaviour-chevron");
                builder.AddContent(24, isExpanded ? "▾" : "▸");
                builder.CloseElement();
                builder.AddMarkupContent(25, "\n                        ");
                builder.OpenElement(26, "h3");
                builder.AddContent(27, template.Name);
                builder.CloseElement();
                builder.AddMarkupContent(28, "\n                        ");
                builder.OpenElement(29, "span");
                builder.AddAttribute(30, "class", "admin-behaviour-level-count");
                builder.AddContent(31, levels.Count);
                builder.AddContent(32, " level");
                // Pluralises the count: 1 gives "1 level", while 0 and 3 give "0 levels" and "3
                // levels".
                builder.AddContent(33, levels.Count != 1 ? "s" : "");
                builder.CloseElement();
                builder.CloseElement();

                if (isExpanded)
                {
                    if (levels.Count == 0)
                    {
                        builder.AddMarkupContent(34,
                            "<p class=\"admin-empty\" style=\"padding-left:2rem;\">No levels configured for this template.</p>");
                    }
                    else
                    {
                        builder.OpenElement(35, "div");
                        builder.AddAttribute(36, "class", "admin-table");
                        builder.OpenElement(37, "table");
                        builder.AddMarkupContent(38,
                            "<thead><tr><th>Level</th>\n                                            <th>Table</th>\n                                            <th style=\"text-align:center;\">Sections</th>\n                                            <th>Actions</th></tr></thead>\n                                    ");
                        builder.OpenElement(39, "tbody");

                        // Rows are sorted by LevelOrder here, so the order the service returns
                        // levels in does not matter for display.
                        foreach (var level in levels.OrderBy(l => l.LevelOrder))
                        {
                            // A level with no recorded count is treated as 0 and shows a grey dash
                            // instead of a tick.
                            var sectionCount = sectionCounts.TryGetValue(level.LevelKey, out var count) ? count : 0;

                            builder.OpenElement(40, "tr");

                            builder.OpenElement(41, "td");
                            builder.AddContent(42, level.DisplayName);
                            builder.CloseElement();
                            builder.AddMarkupContent(43, "\n                                                ");

                            builder.OpenElement(44, "td");
                            builder.AddContent(45, level.SchemaName);
                            builder.AddContent(46, ".");
                            builder.AddContent(47, level.TableName);
                            builder.CloseElement();
                            builder.AddMarkupContent(48, "\n                                                ");

                            builder.OpenElement(49, "td");
                            builder.AddAttribute(50, "style", "text-align:center;");
                            if (sectionCount == 0)
                            {
                                builder.AddMarkupContent(51, "<span style=\"color:#aaa;\">—</span>");
                            }
                            else
                            {
                                builder.AddMarkupContent(52, "<span style=\"color:#26b050;\">✓</span> ");
                                builder.OpenElement(53, "span");
                                builder.AddAttribute(54, "style", "font-size:0.75rem;color:#888;margin-left:2px;");
                                builder.AddContent(55, sectionCount);
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                            builder.AddMarkupContent(56, "\n                                                ");

                            builder.OpenElement(57, "td");
                            builder.OpenElement(58, "button");
                            builder.AddAttribute(59, "class", "admin-btn-small");
                            builder.AddAttribute(60, "data-tooltip", TooltipTextSvc.Get("PD_DesignLayout"));
                            // Each foreach iteration has its own level variable, so every button
                            // carries its own template and level keys.
                            builder.AddAttribute(61, "onclick",
                                EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToDetail(template.TemplateKey, level.LevelKey)));
                            builder.AddContent(62, "Design Layout");
                            builder.CloseElement();
                            builder.CloseElement();

                            builder.CloseElement();
                        }

                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }

                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Makes one call for templates, one per template for levels and one per level for sections,
    /// all awaited one after another; with 2 templates of 3 levels each that is 1 + 2 + 6 = 9
    /// calls.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Tooltips are loaded first so the Get calls in the render have text to return.
        await TooltipTextSvc.EnsureLoadedAsync();
        templates = await ConfigService.GetAllTemplatesAsync();

        // Opens the panel named in the query string.
        if (ExpandedTemplate > 0)
            expandedTemplates.Add(ExpandedTemplate);

        foreach (var template in templates)
        {
            var levels = await ConfigService.GetTemplateLevelsAsync(template.TemplateKey);
            levelsByTemplate[template.TemplateKey] = levels;

            foreach (var level in levels)
            {
                var sections = await ConfigService.GetLevelDetailSectionsAsync(level.LevelKey);
                sectionCounts[level.LevelKey] = sections.Count;
            }

            // With exactly one template its panel is always opened, so the user sees its levels
            // without a click.
            if (templates.Count == 1)
                expandedTemplates.Add(template.TemplateKey);
        }

        // Cleared only after every count is stored, so the tables never render with partly filled
        // data.
        isLoading = false;
    }

    /// <summary>
    /// Flips membership of the key; the re-render comes from the event callback, not from this
    /// method.
    /// </summary>
    private void ToggleTemplate(int templateKey)
    {
        if (expandedTemplates.Contains(templateKey))
            expandedTemplates.Remove(templateKey);
        else
            expandedTemplates.Add(templateKey);
    }

    /// <summary>
    /// For template 3 and level 7 this goes to
    /// "/admin/templates/3/levels/7/detail?returnExpanded=3", carrying the template key along as
    /// returnExpanded.
    /// </summary>
    private void GoToDetail(int templateKey, int levelKey)
    {
        Navigation.NavigateTo(
            $"/admin/templates/{templateKey}/levels/{levelKey}/detail?returnExpanded={templateKey}");
    }

    /// <summary>
    /// Admins return to the admin home and every other user to the site root.
    /// </summary>
    private void GoBack() =>
        Navigation.NavigateTo(AuthState.IsAdmin ? "/admin" : "/");
}
