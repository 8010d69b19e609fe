/*
 * Renders an account page where a signed-in user picks a colour palette, custom background and
 * tile colours, a background grid and tile hover effects, and sees the dashboards that user can
 * open. OnInitializedAsync subscribes to theme changes, then reads the current user, that user's
 * stored preference row and the published dashboards, and only then clears isLoading so
 * BuildRenderTree swaps the loading text for the two columns. Each control's handler updates a
 * field, persists it through SaveAsync, which re-reads and rewrites the preference row, and then
 * pushes the value to the page through JavaScript interop calls. Dispose removes the theme handler
 * that initialisation added.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages.Account;

// ---------------------------------------------------------------------------
// /account/preferences — per-user appearance settings.
//
// [Authorize] is on the component so the route guard fires before the page
// ever renders.
//
// OnInitializedAsync sequence:
//   1. Subscribe to theme changes so the palette set follows light/dark.
//   2. Load the current user from AppAuthStateProvider.
//   3. Load the user's preference row (tile hover, palette, custom colours,
//      background grid), falling back to the appearance defaults for the
//      hover settings when the user has not chosen them.
//   4. Load the dashboards this user can access for the "your dashboards"
//      panel.
//
// Every change is written back to the database immediately and pushed to the
// document via JS interop — there is no explicit save button.
// ---------------------------------------------------------------------------
[Authorize]
[Route("/account/preferences")]
public class Preferences : ComponentBase, IDisposable
{
    /// <summary>
    /// ThemeState supplies the current light/dark theme and its change event, ConfigService reads
    /// and writes preference rows and dashboard lists, Appearance supplies the hover values used
    /// when the row holds none, and AuthState resolves the signed-in user.
    /// </summary>
    [Inject] private ThemeStateService ThemeState { get; set; } = default!;
    [Inject] private IJSRuntime        JS         { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AppearanceService Appearance { get; set; } = default!;
    [Inject] private ConfigService        ConfigService { get; set; } = default!;
    [Inject] private AppAuthStateProvider AuthState     { get; set; } = default!;

    // Scope attribute matching the component's isolated stylesheet.
    private const string Scope = "b-1krssv5vz0";

    // -----------------------------------------------------------------------
    // State
    // -----------------------------------------------------------------------
    private bool   isLoading      = true;
    private string username       = string.Empty;
    /// <summary>
    /// Stays 0 until a user is loaded; SaveAsync treats 0 as no user and writes nothing, so on that
    /// path the handlers still change local state and the document but never the database.
    /// </summary>
    private int    userKey;
    /// <summary>
    /// Values shown until the preference row is read; the two hover flags are then replaced by the
    /// row's value or the Appearance default.
    /// </summary>
    private bool   tileHoverLift      = true;
    private bool   tileHoverHighlight;
    /// <summary>
    /// Only chooses which palette array is shown and appears in the hint text; it is refreshed from
    /// ThemeState during loading and whenever ThemeState raises OnChanged.
    /// </summary>
    private string theme          = "light";
    /// <summary>
    /// Holds either a key from one of the palette arrays or the literal "custom", which adds the
    /// two colour inputs to the page; this is the value stored in the preference row.
    /// </summary>
    private string colourPalette  = "default";
    /// <summary>
    /// Null until the user picks a colour; rendering then falls back to the light default palette's
    /// pair, but the null itself is what gets saved and passed to applyCustomPalette.
    /// </summary>
    private string? customBgColor;
    private string? customTileColor;

    private bool backgroundGrid;

    // Flat-tone palettes — each is {Key, Label, Bg (body base colour),
    // Tile (panel base colour)}. Light and dark have OPPOSITE luminance for
    // the same theme, so switching light↔dark automatically swaps which set
    // is visible. Keys are stored in the DB; renaming a key orphans anyone
    // who had that value saved.
    private record PaletteOption(string Key, string Label, string Bg, string Tile);

    private static readonly PaletteOption[] LightPalettes =
    [
        new("default",  "Default",  "#e5e9ef", "#eef2f7"),
        new("slate",    "Slate",    "#eef1f4", "#ffffff"),
        new("sand",     "Warm Sand","#f2ede4", "#fbf8f2"),
        new("sage",     "Sage",     "#eef2ee", "#f7faf7"),
        new("sky",      "Sky",      "#e6edf5", "#f4f9fd"),
        new("rose",     "Rose",     "#f6e9ec", "#fdf5f7"),
        new("lavender", "Lavender", "#eeecf5", "#f8f6fc"),
        new("moss",     "Moss",     "#eef0e2", "#f8faf0"),
    ];

    private static readonly PaletteOption[] DarkPalettes =
    [
        new("default",    "Default",       "#0c1a30", "#112040"),
        new("charcoal",   "Charcoal",      "#1b1e23", "#24282f"),
        new("midnight",   "Midnight Green","#0d1f1c", "#122b26"),
        new("plum",       "Deep Plum",     "#1a1226", "#241a33"),
        new("steel",      "Steel",         "#1c242c", "#242f38"),
        new("terracotta", "Terracotta",    "#2a1810", "#3a2318"),
        new("wine",       "Wine",          "#2a141a", "#3a1e24"),
        new("teal",       "Teal",          "#0d2422", "#143330"),
    ];

    /// <summary>
    /// Exactly "dark" selects the dark set and any other theme string gives the light set. A saved
    /// key need not exist in the visible set: with "slate" saved and the dark theme active, no dark
    /// swatch has that key, so none is marked selected.
    /// </summary>
    private IReadOnlyList<PaletteOption> AvailablePalettes =>
        theme == "dark" ? DarkPalettes : LightPalettes;

    /// <summary>
    /// Starts empty so the right column can render its no-access hint even when loading stops early
    /// on the no-user path.
    /// </summary>
    private List<ConfigDashboardTemplate> dashboards = new();

    // Hooked so a light/dark toggle re-renders the preview thumbnails against
    // the current palette set.
    private Action? _onThemeChanged;

    /// <summary>
    /// The integer passed to each builder call is a fixed sequence number per call site, which
    /// Blazor's diff uses to match elements between renders; numbers repeat inside the loops, one
    /// per call site rather than one per item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Preferences")));
        builder.CloseComponent();

        // Every element, including markup strings, carries the Scope attribute so the component's
        // isolated styles reach it.
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "admin-container");
        builder.AddAttribute(5, Scope);

        // Header: title, user name and back button
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "admin-page-header");
        builder.AddAttribute(8, Scope);
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, Scope);
        builder.AddMarkupContent(11, $"<h2 {Scope}>Preferences</h2>");
        builder.OpenElement(12, "p");
        builder.AddAttribute(13, "class", "admin-welcome");
        builder.AddAttribute(14, Scope);
        // username is empty until the user loads, so the header first renders with an empty
        // welcome paragraph.
        builder.AddContent(15, username);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, Scope);
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "admin-btn-secondary");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoHome));
        builder.AddAttribute(21, Scope);
        builder.AddMarkupContent(22, "← Back");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // While loading, neither column is built, so the handlers below cannot fire before userKey
        // and the palette fields are set.
        if (isLoading)
        {
            builder.AddMarkupContent(23, $"<p {Scope}>Loading...</p>");
        }
        else
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "prefs-columns");
            builder.AddAttribute(26, Scope);

            // Left column: colours and tile hover
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "prefs-column");
            builder.AddAttribute(29, Scope);

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "appearance-section");
            builder.AddAttribute(32, Scope);
            builder.AddMarkupContent(33, $"<div class=\"appearance-section-title\" {Scope}>Colours</div>");

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "palette-swatch-grid");
            builder.AddAttribute(36, Scope);
            // Each foreach iteration has its own p, so the lambda on each swatch captures that
            // swatch's key; clicking the Sage swatch calls SelectPalette("sage").
            foreach (var p in AvailablePalettes)
            {
                builder.OpenElement(37, "div");
                // The selected class is added only on an exact key match; otherwise the class
                // string keeps just "palette-swatch".
                builder.AddAttribute(38, "class", "palette-swatch " + (colourPalette == p.Key ? "selected" : ""));
                builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectPalette(p.Key)));
                builder.AddAttribute(40, Scope);
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "palette-swatch-preview");
                builder.AddAttribute(43, "style", "background:" + p.Bg + ";");
                builder.AddAttribute(44, Scope);
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "palette-swatch-preview-inner");
                builder.AddAttribute(47, "style", "background:" + p.Tile + ";");
                builder.AddAttribute(48, Scope);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "palette-swatch-label");
                builder.AddAttribute(51, Scope);
                builder.AddContent(52, p.Label);
                builder.CloseElement();
                builder.CloseElement();
            }

            // The Custom swatch appears after every preset in both themes and previews the stored
            // custom colours, or the light default pair when they are unset.
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "palette-swatch " + (colourPalette == "custom" ? "selected" : ""));
            builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectCustomPalette));
            builder.AddAttribute(56, Scope);
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "palette-swatch-preview");
            builder.AddAttribute(59, "style", "background:" + (customBgColor ?? "#e5e9ef") + ";");
            builder.AddAttribute(60, Scope);
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "palette-swatch-preview-inner");
            builder.AddAttribute(63, "style", "background:" + (customTileColor ?? "#eef2f7") + ";");
            builder.AddAttribute(64, Scope);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(65, $"<div class=\"palette-swatch-label\" {Scope}>Custom</div>");
            builder.CloseElement();
            builder.CloseElement();

            // The colour inputs appear only while "custom" is the active palette; choosing a
            // preset hides them but leaves the custom colour fields untouched.
            if (colourPalette == "custom")
            {
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "palette-custom-row");
                builder.AddAttribute(68, Scope);

                builder.OpenElement(69, "div");
                builder.AddAttribute(70, "class", "palette-custom-field");
                builder.AddAttribute(71, Scope);
                builder.AddMarkupContent(72, $"<label {Scope}>Background</label>");
                builder.OpenElement(73, "input");
                builder.AddAttribute(74, "type", "color");
                // A colour input needs a value, so null shows the same fallback as the preview;
                // that fallback is not saved until the user changes the input.
                builder.AddAttribute(75, "value", customBgColor ?? "#e5e9ef");
                builder.AddAttribute(76, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCustomBgChanged));
                builder.AddAttribute(77, Scope);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(78, "div");
                builder.AddAttribute(79, "class", "palette-custom-field");
                builder.AddAttribute(80, Scope);
                builder.AddMarkupContent(81, $"<label {Scope}>Tile</label>");
                builder.OpenElement(82, "input");
                builder.AddAttribute(83, "type", "color");
                builder.AddAttribute(84, "value", customTileColor ?? "#eef2f7");
                builder.AddAttribute(85, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCustomTileChanged));
                builder.AddAttribute(86, Scope);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.OpenElement(87, "p");
            builder.AddAttribute(88, "class", "appearance-hint");
            builder.AddAttribute(89, Scope);
            // The current theme name is inserted so the hint names the palette set being shown.
            builder.AddContent(90, "These palettes match your current theme (");
            builder.AddContent(91, theme);
            builder.AddContent(92, "). Switch light/dark with the icon in the top bar to see the other set. Changes apply immediately.");
            builder.CloseElement();

            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "appearance-row");
            builder.AddAttribute(95, Scope);
            builder.OpenElement(96, "label");
            builder.AddAttribute(97, Scope);
            builder.OpenElement(98, "input");
            builder.AddAttribute(99, "type", "checkbox");
            // The checked state is set from the field on each render; OnBackgroundGridChanged
            // writes the new state back, so the two stay in step.
            builder.AddAttribute(100, "checked", backgroundGrid);
            builder.AddAttribute(101, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnBackgroundGridChanged));
            builder.AddAttribute(102, Scope);
            builder.CloseElement();
            builder.AddContent(103, " Show faint grid on background");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "appearance-section");
            builder.AddAttribute(106, Scope);
            builder.AddMarkupContent(107, $"<div class=\"appearance-section-title\" {Scope}>Tile hover</div>");

            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "appearance-row");
            builder.AddAttribute(110, Scope);
            builder.OpenElement(111, "label");
            builder.AddAttribute(112, Scope);
            builder.OpenElement(113, "input");
            builder.AddAttribute(114, "type", "checkbox");
            builder.AddAttribute(115, "checked", tileHoverLift);
            builder.AddAttribute(116, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnLiftChanged));
            builder.AddAttribute(117, Scope);
            builder.CloseElement();
            builder.AddContent(118, " Lift tile on hover");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "appearance-row");
            builder.AddAttribute(121, Scope);
            builder.OpenElement(122, "label");
            builder.AddAttribute(123, Scope);
            builder.OpenElement(124, "input");
            builder.AddAttribute(125, "type", "checkbox");
            builder.AddAttribute(126, "checked", tileHoverHighlight);
            builder.AddAttribute(127, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnHighlightChanged));
            builder.AddAttribute(128, Scope);
            builder.CloseElement();
            builder.AddContent(129, " Highlight tile colour on hover");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(130, $"<p class=\"appearance-hint\" {Scope}>Border and shadow always respond on hover. These two add an optional lift and a subtle colour change. Changes apply immediately.</p>");
            builder.CloseElement();

            builder.CloseElement();

            // Right column: dashboards the user can open
            builder.OpenElement(131, "div");
            builder.AddAttribute(132, "class", "prefs-column");
            builder.AddAttribute(133, Scope);
            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "appearance-section");
            builder.AddAttribute(136, Scope);
            builder.AddMarkupContent(137, $"<div class=\"appearance-section-title\" {Scope}>Your dashboards</div>");
            // Reached also when loading ended with no user, since the list is never filled on that
            // path.
            if (dashboards.Count == 0)
            {
                builder.AddMarkupContent(138, $"<p class=\"appearance-hint\" {Scope}>You do not have access to any published dashboards yet.</p>");
            }
            else
            {
                builder.OpenElement(139, "ul");
                builder.AddAttribute(140, "class", "prefs-dashboard-list");
                builder.AddAttribute(141, Scope);
                foreach (var d in dashboards)
                {
                    builder.OpenElement(142, "li");
                    builder.AddAttribute(143, Scope);
                    builder.OpenElement(144, "span");
                    builder.AddAttribute(145, "class", "prefs-dashboard-name");
                    builder.AddAttribute(146, Scope);
                    builder.AddContent(147, d.Name);
                    builder.CloseElement();
                    // The default tag is added only for dashboards whose IsDefault is set; several
                    // can carry it if several are flagged.
                    if (d.IsDefault)
                    {
                        builder.AddMarkupContent(148, $"<span class=\"prefs-dashboard-tag\" {Scope}>default</span>");
                    }
                    // Empty or whitespace-only descriptions render no span at all rather than an
                    // empty one.
                    if (!string.IsNullOrWhiteSpace(d.Description))
                    {
                        builder.OpenElement(149, "span");
                        builder.AddAttribute(150, "class", "prefs-dashboard-desc");
                        builder.AddAttribute(151, Scope);
                        builder.AddContent(152, d.Description);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // The handler is stored in a field so Dispose can remove the same delegate instance; it
        // goes through InvokeAsync because the event may be raised outside this component's render
        // context.
        _onThemeChanged = () =>
        {
            theme = ThemeState.CurrentTheme;
            InvokeAsync(StateHasChanged);
        };
        // Subscribing before the first await means a theme toggle while the page is still loading
        // already updates theme.
        ThemeState.OnChanged += _onThemeChanged;

        var user = await AuthState.GetCurrentUserAsync();

        // With no user the method stops here: isLoading is cleared, the fields keep their declared
        // defaults and userKey stays 0.
        if (user == null)
        {
            isLoading = false;
            return;
        }

        userKey  = user.UserKey;
        username = user.Username;

        var pref = await ConfigService.GetUserPreferenceAsync(userKey);
        // The hover flags on the row are nullable and null means never chosen; for example
        // TileHoverLift null with Appearance.TileHoverLift false gives an unticked Lift checkbox.
        // The palette, custom colours and grid are taken from the row as stored.
        tileHoverLift      = pref.TileHoverLift      ?? Appearance.TileHoverLift;
        tileHoverHighlight = pref.TileHoverHighlight ?? Appearance.TileHoverHighlight;
        // Read here as well as in the handler, because a theme set before the subscription would
        // otherwise leave the field at its "light" default.
        theme               = ThemeState.CurrentTheme;
        colourPalette      = pref.ColourPalette;
        customBgColor      = pref.CustomBgColor;
        customTileColor    = pref.CustomTileColor;

        backgroundGrid      = pref.BackgroundGrid;

        // The user's admin flag is passed along with the key; the returned list replaces the empty
        // one before loading ends.
        dashboards = await ConfigService.GetPublishedTemplatesAsync(userKey, user.IsAdmin);
        isLoading = false;
    }

    /// <summary>
    /// If initialisation never ran, the field is null, and removing a null delegate leaves the
    /// event unchanged.
    /// </summary>
    public void Dispose() => ThemeState.OnChanged -= _onThemeChanged;

    // Checkbox changes arrive as ChangeEventArgs.Value typed object — anything
    // that isn't a bool true counts as off. The preference row is mutated in
    // the save lambda and written back to the database immediately — no
    // explicit save button.
    private async Task OnLiftChanged(ChangeEventArgs e)
    {
        // Anything other than a boxed true, including null, counts as unticked.
        tileHoverLift = e.Value is bool b && b;
        // The row is saved before the interop call, so the stored value is updated even if the
        // document update then throws.
        await SaveAsync(p => p.TileHoverLift = tileHoverLift);
        await ApplyTileHoverToDocument();
    }

    private async Task OnHighlightChanged(ChangeEventArgs e)
    {
        tileHoverHighlight = e.Value is bool b && b;
        await SaveAsync(p => p.TileHoverHighlight = tileHoverHighlight);
        await ApplyTileHoverToDocument();
    }

    /// <summary>
    /// Each save starts from a fresh read of the stored row, so only the fields the lambda sets
    /// change. mutate runs after that read completes, so it reads the component fields as they are
    /// at that moment, not as they were when the lambda was created.
    /// </summary>
    private async Task SaveAsync(Action<ConfigUserPreference> mutate)
    {
        if (userKey == 0) return;
        var pref = await ConfigService.GetUserPreferenceAsync(userKey);
        // Sets the key explicitly so the row written back carries this user's key whatever the
        // read returned.
        pref.UserKey = userKey;
        mutate(pref);
        await ConfigService.SaveUserPreferenceAsync(pref);
    }

    /// <summary>
    /// Both hover attributes are pushed together, so after either checkbox changes the document
    /// reflects both flags as "on" or "off" strings.
    /// </summary>
    private async Task ApplyTileHoverToDocument()
    {
        await JS.InvokeVoidAsync("setDocAttribute", "data-tile-lift",      tileHoverLift      ? "on" : "off");
        await JS.InvokeVoidAsync("setDocAttribute", "data-tile-highlight", tileHoverHighlight ? "on" : "off");
    }

    /// <summary>
    /// Used by every preset swatch and by the Custom swatch; only the palette key is saved, so
    /// stored custom colours survive switching to a preset and back.
    /// </summary>
    private async Task SelectPalette(string key)
    {
        colourPalette = key;
        await SaveAsync(p => p.ColourPalette = colourPalette);
        await ApplyPaletteToDocument();
    }

    /// <summary>
    /// Switching to custom this way saves only the key and reuses whatever custom colours are
    /// already stored.
    /// </summary>
    private Task SelectCustomPalette() => SelectPalette("custom");

    private async Task OnCustomBgChanged(ChangeEventArgs e)
    {
        // A colour input reports its value as a string, so ToString keeps it as sent; a null Value
        // leaves the field null.
        customBgColor = e.Value?.ToString();
        colourPalette = "custom";
        // All three fields are written together, so picking a colour while a preset is stored also
        // switches the stored palette to "custom" and keeps the other custom colour; e.g. a saved
        // tile colour plus a new background both end up in the row.
        await SaveAsync(p => { p.ColourPalette = "custom"; p.CustomBgColor = customBgColor; p.CustomTileColor = customTileColor; });
        await ApplyPaletteToDocument();
    }

    private async Task OnCustomTileChanged(ChangeEventArgs e)
    {
        // Mirrors OnCustomBgChanged for the tile colour, saving the same three fields so the
        // background colour already chosen is kept.
        customTileColor = e.Value?.ToString();
        colourPalette = "custom";
        await SaveAsync(p => { p.ColourPalette = "custom"; p.CustomBgColor = customBgColor; p.CustomTileColor = customTileColor; });
        await ApplyPaletteToDocument();
    }

    /// <summary>
    /// For custom, the colours (either may be null) are pushed first and the data-palette attribute
    /// is set afterwards; for a preset only the attribute changes and this method sends no colours.
    /// </summary>
    private async Task ApplyPaletteToDocument()
    {
        if (colourPalette == "custom")
            await JS.InvokeVoidAsync("applyCustomPalette", customBgColor, customTileColor);
        await JS.InvokeVoidAsync("setDocAttribute", "data-palette", colourPalette);
    }

    private async Task OnBackgroundGridChanged(ChangeEventArgs e)
    {
        // Same boxed-bool rule as the hover checkboxes: only a true value turns the grid on.
        backgroundGrid = e.Value is bool b && b;
        await SaveAsync(p => p.BackgroundGrid = backgroundGrid);
        // The grid uses its own document attribute with "on" or "off", pushed after the row has
        // been saved.
        await JS.InvokeVoidAsync("setDocAttribute", "data-background-grid", backgroundGrid ? "on" : "off");
    }

    /// <summary>
    /// With forceLoad false, navigation to the root stays inside the running app instead of
    /// reloading the page from the server.
    /// </summary>
    private void GoHome() => Navigation.NavigateTo("/", forceLoad: false);

}
