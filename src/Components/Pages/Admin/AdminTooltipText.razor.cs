/*
 * Renders a designer-only admin page that edits tooltip texts, building its render tree by hand
 * instead of from Razor markup. OnInitializedAsync loads every tooltip once from ConfigService,
 * groups the rows by PageGroup into grouped, and copies each text into editValues keyed by
 * TooltipKey. The render reads both collections. The page-group dropdown writes selectedGroup, and
 * each textarea writes its own entry in editValues. Save persists one key and then refreshes
 * TooltipTextService so later lookups return the new text. savingKey and savedKey are shared with
 * the render to drive each row's button, its "…" state and its two-second check mark.
 */
using VisualNavigator.Auth;
using VisualNavigator.Services;
using VisualNavigator.ConfigModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace VisualNavigator.Components.Pages.Admin;

/// <summary>Admin page for editing tooltip text shown on buttons and column headers.</summary>
[Authorize(Policy = "DesignerAccess")]
[Route("/admin/tooltip-text")]
public class AdminTooltipText : ComponentBase
{
    [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ConfigService ConfigService { get; set; } = default!;
    [Inject] private TooltipTextService TooltipTextSvc { get; set; } = default!;

    /// <summary>
    /// Stays true until OnInitializedAsync has filled both dictionaries, so the render shows
    /// "Loading..." instead of reading empty collections.
    /// </summary>
    private bool isLoading = true;
    private Dictionary<string, List<ConfigAdminTooltip>> grouped = new();
    /// <summary>
    /// The render indexes this with editValues[row.TooltipKey], so it must hold every key in
    /// grouped. That holds because both are built from the same list.
    /// </summary>
    private Dictionary<string, string> editValues = new();
    /// <summary>
    /// An empty string means no group is chosen. It matches the placeholder option's empty value,
    /// so picking that option hides the table again.
    /// </summary>
    private string selectedGroup = "";
    /// <summary>
    /// The key currently being saved, or null. Only that row's button is disabled and shows "…".
    /// </summary>
    private string? savingKey = null;
    /// <summary>
    /// The key whose save last finished, or null. That row shows a check mark in place of its
    /// button until Save clears it.
    /// </summary>
    private string? savedKey  = null;
    /// <summary>
    /// Set only by Save when read-only mode blocks it, and never cleared afterwards.
    /// </summary>
    private string listMessage = "";

    /// <summary>
    /// Sequence numbers must stay fixed literals per call site so Blazor's diff can match frames.
    /// Numbers inside the loops repeat for every row on purpose.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Tooltip Text")));
        builder.CloseComponent();

        // Returns before the admin-container div is opened, so this branch needs no matching close
        // at the end of the method.
        if (!AuthState.IsLoggedIn || !AuthState.HasDesignerAccess)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "login-container");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "login-box");
            builder.AddMarkupContent(7, "<h2>Access Denied</h2>\n            ");
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "class", "login-btn");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/login", forceLoad: false)));
            builder.AddContent(11, "Go to Login");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "admin-container");

        // The banner only informs the user, and the Save buttons still render. Save itself
        // enforces read-only mode.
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

        // Page header with back button
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "admin-page-header");
        builder.AddMarkupContent(21, "<div><h2>Tooltip Text</h2>\n                <p class=\"admin-welcome\">Edit the help text shown on buttons and column headers when help tips are enabled</p></div>\n            ");
        builder.OpenElement(22, "div");
        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "class", "admin-btn-secondary");
        builder.AddAttribute(25, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddMarkupContent(27, "← Back");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (isLoading)
        {
            builder.AddMarkupContent(28, "<p>Loading...</p>");
        }
        else
        {
            // Page group selector
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "style", "margin-bottom:1.25rem; display:flex; align-items:center; gap:0.75rem;");
            builder.AddMarkupContent(31, "<label style=\"font-size:0.875rem; font-weight:500; color:var(--clr-text-2); white-space:nowrap;\">Page group:</label>\n                ");
            builder.OpenElement(32, "select");
            builder.AddAttribute(33, "style", "padding:0.35rem 0.6rem; border:1px solid var(--clr-border); border-radius:4px; font-size:0.875rem; background:var(--clr-surface); color:var(--clr-text); min-width:220px;");
            // Two-way binding: the value is formatted from selectedGroup and the binder writes it
            // back on change. SetUpdatesAttributeName tells the renderer the browser updates
            // "value", so the DOM and the field stay in step.
            builder.AddAttribute(34, "value", BindConverter.FormatValue(selectedGroup));
            builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedGroup = value, selectedGroup));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(36, "option");
            builder.AddAttribute(37, "value");
            builder.AddMarkupContent(38, "— Select a page —");
            builder.CloseElement();
            foreach (var group in grouped.Keys)
            {
                builder.OpenElement(39, "option");
                builder.AddAttribute(40, "value", group);
                builder.AddContent(41, group);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // TryGetValue guards against a selected group that is not a key of grouped. In that
            // case the "No tooltip entries" message renders instead.
            if (!string.IsNullOrEmpty(selectedGroup) && grouped.TryGetValue(selectedGroup, out var rows))
            {
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "admin-table");
                builder.OpenElement(44, "table");
                builder.AddMarkupContent(45, "<thead><tr><th style=\"width:30%;\">Element</th>\n                                <th>Tooltip Text</th>\n                                <th style=\"width:80px;\"></th></tr></thead>\n                        ");
                builder.OpenElement(46, "tbody");
                foreach (var row in rows)
                {
                    builder.OpenElement(47, "tr");

                    builder.OpenElement(48, "td");
                    builder.AddAttribute(49, "style", "font-size:0.85rem; color:var(--clr-text-2);");
                    builder.AddContent(50, row.Description);
                    builder.CloseElement();
                    builder.AddMarkupContent(51, "\n                                    ");

                    builder.OpenElement(52, "td");
                    builder.OpenElement(53, "textarea");
                    builder.AddAttribute(54, "class", "tooltip-text-input");
                    builder.AddAttribute(55, "rows", "2");
                    builder.AddAttribute(56, "placeholder", "Leave empty to hide this tooltip");
                    // The indexer would throw KeyNotFoundException for a missing key, which the
                    // shared source list rules out.
                    builder.AddAttribute(57, "value", BindConverter.FormatValue(editValues[row.TooltipKey]));
                    // The lambda captures this row, so each textarea writes only its own key's
                    // entry.
                    builder.AddAttribute(58, "onchange", EventCallback.Factory.CreateBinder(this, value => editValues[row.TooltipKey] = value, editValues[row.TooltipKey]));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(59, "\n                                    ");

                    builder.OpenElement(60, "td");
                    builder.AddAttribute(61, "style", "text-align:center; white-space:nowrap;");
                    // A finished save replaces the button with a check mark, so the row cannot be
                    // saved again until the mark clears.
                    if (savedKey == row.TooltipKey)
                    {
                        builder.AddMarkupContent(62, "<span style=\"color:#26b050; font-size:0.85rem;\">✓</span>");
                    }
                    else
                    {
                        var isSaving = savingKey == row.TooltipKey;
                        builder.OpenElement(63, "button");
                        builder.AddAttribute(64, "class", "admin-btn-small");
                        // Only this row's button is disabled. Clicking Save on another row
                        // mid-save overwrites savingKey, and the first row re-enables.
                        builder.AddAttribute(65, "disabled", isSaving);
                        builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Save(row.TooltipKey)));
                        builder.AddContent(67, isSaving ? "…" : "Save");
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (!string.IsNullOrEmpty(selectedGroup))
            {
                builder.AddMarkupContent(68, "<p class=\"admin-empty\">No tooltip entries found for this page.</p>");
            }
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // ToDictionary throws if any PageGroup is null or any TooltipKey repeats, and then the
        // page never leaves the loading state.
        var all = await ConfigService.GetAllTooltipsAsync();
        grouped = all
            .GroupBy(r => r.PageGroup)
            .OrderBy(g => g.Key)
            .ToDictionary(g => g.Key, g => g.ToList());
        editValues = all.ToDictionary(r => r.TooltipKey, r => r.TooltipText);
        isLoading = false;
    }

    private async Task Save(string key)
    {
        // The guard runs before any state changes, so a blocked save leaves savingKey and savedKey
        // untouched.
        if (AuthState.IsDesignerReadOnly) { listMessage = "Read-only mode is enabled — changes cannot be saved."; return; }
        savingKey = key; savedKey = null;
        // Re-renders before the first await so "…" and the disabled button appear while the save
        // is in flight.
        StateHasChanged();
        // Falls back to an empty string, which the placeholder describes as hiding the tooltip.
        var text = editValues.TryGetValue(key, out var v) ? v : "";
        await ConfigService.SaveTooltipAsync(key, text);
        // Without this refresh, TooltipTextSvc.Get (used for the Back button) would keep returning
        // the old text.
        await TooltipTextSvc.RefreshAsync();
        savingKey = null;
        savedKey = key;
        StateHasChanged();
        await Task.Delay(2000);
        // Clears the mark only if no later save has replaced it. Example: if A is saved and then B
        // finishes within 2000 ms, savedKey is B, A's timer sees B ≠ A and leaves B's check mark
        // showing.
        if (savedKey == key) savedKey = null;
        StateHasChanged();
    }

    /// <summary>
    /// Navigates within the app without a full page reload, the same as the login button's
    /// navigation.
    /// </summary>
    private void GoBack() => Navigation.NavigateTo("/admin", forceLoad: false);
}
