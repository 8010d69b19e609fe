/*
 * Renders the app's outer page shell: a top bar with the app menu, a home button, optional build
 * info, page-supplied controls, tooltip and theme toggles, then the routed page body, a footer and
 * an error banner. It caches the signed-in user's display preferences in fields during
 * initialization. After the first render it pushes them to the browser document through JavaScript
 * interop. It re-renders when the template state, the top-bar service or the current location
 * changes. Dispose removes those same handlers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using VisualNavigator.Auth;
using VisualNavigator.Components.Pages;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Layout;

public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Added as a valueless attribute to every element built here, matching the attribute already
    /// embedded in the markup constants, so scoped styles apply to both.
    /// </summary>
    private const string ScopeId = "b-fgda7kc46t";

    private const string HomeIconMarkup =
        "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"#a8c4e0\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" b-fgda7kc46t><path d=\"M3 9.5L12 3l9 6.5V20a1 1 0 0 1-1 1H4a1 1 0 0 1-1-1V9.5z\" b-fgda7kc46t></path>\r\n                    <polyline points=\"9 21 9 12 15 12 15 21\" b-fgda7kc46t></polyline></svg>";

    private const string FooterMarkup =
        "<div class=\"bottom-bar\" b-fgda7kc46t><span b-fgda7kc46t>Visual Navigator © 2026 Privivik Software</span></div>\r\n\r\n    <div id=\"global-tooltip\" b-fgda7kc46t></div>\r\n    <div id=\"admin-tip\" b-fgda7kc46t></div>";

    private const string ErrorUiMarkup =
        "<div id=\"blazor-error-ui\" data-nosnippet b-fgda7kc46t>\r\n    An unhandled error has occurred.\r\n    <a href=\".\" class=\"reload\" b-fgda7kc46t>Reload</a>\r\n    <span class=\"dismiss\" b-fgda7kc46t>🗙</span></div>";

    [Inject] private ThemeStateService ThemeState { get; set; } = default!;
    [Inject] private TooltipTextService TooltipTextSvc { get; set; } = default!;
    [Inject] private TooltipService TooltipSvc { get; set; } = default!;
    [Inject] private AppearanceService Appearance { get; set; } = default!;
    [Inject] private ConfigService ConfigService { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private TopBarService TopBar { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private TemplateStateService TemplateState { get; set; } = default!;
    [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;

    private string currentTheme = "light";
    private bool tileHoverLift = true;
    private bool tileHoverHighlight = false;
    private string currentPalette = "default";
    private string? customBgColor;
    private string? customTileColor;
    private bool backgroundGrid = false;

    /// <summary>
    /// Case-insensitive prefix test on the path only, so "/Admin/users" matches. Any path that
    /// merely starts with those letters, such as "/administration", also matches.
    /// </summary>
    private bool IsAdminRoute =>
        new Uri(Navigation.Uri).AbsolutePath.StartsWith("/admin", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The handler delegates are kept in fields so Dispose can unsubscribe the exact instances that
    /// were added.
    /// </summary>
    private Action? _onTemplateChanged;
    private Action? _onTopBarChanged;

    /// <summary>
    /// Builds the tree by hand. Each sequence number must stay fixed for its position so the
    /// renderer can diff successive renders correctly.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page");
        // Font names come from AppearanceService on every render and are set as inline style and a
        // CSS variable on the root div.
        builder.AddAttribute(2, "style", "font-family: '" + Appearance.BodyFont + "', sans-serif; --font-mono: '" + Appearance.MonoFont + "', monospace;");
        builder.AddAttribute(3, ScopeId);

        // Top bar
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "top-bar");
        builder.AddAttribute(6, ScopeId);

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "top-bar-left");
        builder.AddAttribute(9, ScopeId);
        builder.OpenComponent<AppMenu>(10);
        builder.CloseComponent();
        builder.AddMarkupContent(11, "\r\n            ");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "style", "margin-left:0.75rem; cursor:pointer; display:flex; align-items:center; opacity:0.85;");
        // GoHome decides whether to scroll the template to the top or navigate to the root.
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoHome));
        builder.AddAttribute(15, "title", "Home");
        builder.AddAttribute(16, ScopeId);
        builder.AddMarkupContent(17, HomeIconMarkup);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(18, "\r\n        ");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "top-bar-right");
        builder.AddAttribute(21, ScopeId);

        // Re-evaluated on each render. OnLocationChanged forces a render so this label appears or
        // disappears as the user moves into or out of admin paths.
        if (IsAdminRoute)
        {
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "build-info-label");
            builder.AddAttribute(24, "title", "Build timestamp is stamped automatically at compile time");
            builder.AddAttribute(25, ScopeId);
            builder.AddMarkupContent(26, "\r\n                    v");
            builder.AddContent(27, BuildInfo.ProductVersion);
            builder.AddContent(28, " · ");
            builder.AddContent(29, BuildInfo.BuildTimestampUtc);
            builder.CloseElement();
        }

        // Pages can place their own fragment here through TopBarService. Its OnChanged event
        // triggers a re-render.
        if (TopBar.Controls != null)
            builder.AddContent(30, TopBar.Controls);

        // The help toggle is shown only once tooltip text exists. That text is loaded in
        // OnAfterRenderAsync, which then re-renders so the button can appear.
        if (TooltipTextSvc.HasAnyText)
        {
            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "class", "tooltip-toggle-btn " + (TooltipSvc.IsEnabled ? "active" : ""));
            builder.AddAttribute(33, "title", TooltipSvc.IsEnabled ? "Hide help tips" : "Show help tips");
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTooltips));
            builder.AddAttribute(35, ScopeId);
            builder.AddMarkupContent(36, "\r\n                    ?\r\n                ");
            builder.CloseElement();
        }

        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "class", "theme-toggle-btn");
        builder.AddAttribute(39, "title", currentTheme == "dark" ? "Switch to light theme" : "Switch to dark theme");
        builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        builder.AddAttribute(41, ScopeId);
        builder.AddContent(42, currentTheme == "dark" ? "☀" : "🌙");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Page body
        builder.AddMarkupContent(43, "\r\n\r\n    ");
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "main-content");
        builder.AddAttribute(46, ScopeId);
        builder.AddContent(47, Body);
        builder.CloseElement();

        // Footer and tooltip hosts
        builder.AddMarkupContent(48, "\r\n\r\n    ");
        builder.AddMarkupContent(49, FooterMarkup);
        // Closes the outer page div. The footer is inside it, while the error banner and the
        // session-timeout handler are siblings after it.
        builder.CloseElement();

        builder.AddMarkupContent(50, "\r\n\r\n");
        builder.AddMarkupContent(51, ErrorUiMarkup);
        builder.OpenComponent<SessionTimeoutHandler>(52);
        builder.CloseComponent();
    }

    /// <summary>
    /// Subscribes before the first await so updates raised during the preference load are not
    /// missed. Event handlers go through InvokeAsync because events can fire outside the renderer's
    /// context.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _onTemplateChanged = () => InvokeAsync(StateHasChanged);
        _onTopBarChanged   = () => InvokeAsync(StateHasChanged);
        TemplateState.OnTemplateChanged += _onTemplateChanged;
        TopBar.OnChanged                += _onTopBarChanged;
        Navigation.LocationChanged      += OnLocationChanged;

        var user = await AuthState.GetCurrentUserAsync();
        // With no signed-in user, the field defaults stay in effect.
        if (user != null)
        {
            var pref = await ConfigService.GetUserPreferenceAsync(user.UserKey);
            currentTheme       = pref.Theme;
            ThemeState.CurrentTheme = currentTheme;
            // A null hover preference falls back to the application-wide appearance setting, while
            // the theme and palette are taken from the preference as they are.
            tileHoverLift      = pref.TileHoverLift      ?? Appearance.TileHoverLift;
            tileHoverHighlight = pref.TileHoverHighlight ?? Appearance.TileHoverHighlight;
            currentPalette     = pref.ColourPalette;
            customBgColor      = pref.CustomBgColor;
            customTileColor    = pref.CustomTileColor;
            backgroundGrid     = pref.BackgroundGrid;
        }
    }

    /// <summary>
    /// JavaScript interop is applied only after the first render, once the document exists. The
    /// order is theme, tile hover, palette, then grid, followed by the tooltip setup.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await ApplyThemeToDocument();
            await ApplyTileHoverToDocument();
            await ApplyPaletteToDocument();
            await ApplyBackgroundGridToDocument();
            await TooltipTextSvc.EnsureLoadedAsync();
            // The tooltip on/off state is read back from the browser, applied to TooltipService
            // and the page, and a render then shows the button in its correct state.
            var enabled = await JS.InvokeAsync<bool>("adminTooltips.load");
            TooltipSvc.SetEnabled(enabled);
            await JS.InvokeVoidAsync("adminTooltips.apply", enabled);
            StateHasChanged();
        }
    }

    /// <summary>
    /// Local state and ThemeState change before any await, so the flip takes effect even when no
    /// user is signed in. The choice is persisted only for a signed-in user, by reloading and
    /// saving their preference record.
    /// </summary>
    private async Task ToggleTheme()
    {
        currentTheme            = currentTheme == "dark" ? "light" : "dark";
        ThemeState.CurrentTheme = currentTheme;
        var user = await AuthState.GetCurrentUserAsync();
        if (user != null)
        {
            var pref = await ConfigService.GetUserPreferenceAsync(user.UserKey);
            pref.Theme = currentTheme;
            await ConfigService.SaveUserPreferenceAsync(pref);
        }
        await ApplyThemeToDocument();
        StateHasChanged();
    }

    private async Task ToggleTooltips()
    {
        // Saves the new state in the browser first, then applies it to the page.
        TooltipSvc.SetEnabled(!TooltipSvc.IsEnabled);
        await JS.InvokeVoidAsync("adminTooltips.save",  TooltipSvc.IsEnabled);
        await JS.InvokeVoidAsync("adminTooltips.apply", TooltipSvc.IsEnabled);
        StateHasChanged();
    }

    private async Task ApplyThemeToDocument() =>
        await JS.InvokeVoidAsync("setDocAttribute", "data-theme", currentTheme);

    private async Task ApplyTileHoverToDocument()
    {
        await JS.InvokeVoidAsync("setDocAttribute", "data-tile-lift",
            tileHoverLift ? "on" : "off");
        await JS.InvokeVoidAsync("setDocAttribute", "data-tile-highlight",
            tileHoverHighlight ? "on" : "off");
    }

    private async Task ApplyPaletteToDocument()
    {
        // For the custom palette, the stored colours are sent before the palette attribute is set.
        // Either colour may be null.
        if (currentPalette == "custom")
            await JS.InvokeVoidAsync("applyCustomPalette", customBgColor, customTileColor);
        await JS.InvokeVoidAsync("setDocAttribute", "data-palette", currentPalette);
    }

    private async Task ApplyBackgroundGridToDocument() =>
        await JS.InvokeVoidAsync("setDocAttribute",
            "data-background-grid", backgroundGrid ? "on" : "off");

    public void Dispose()
    {
        TemplateState.OnTemplateChanged -= _onTemplateChanged;
        TopBar.OnChanged                -= _onTopBarChanged;
        Navigation.LocationChanged      -= OnLocationChanged;
    }

    /// <summary>
    /// Location changes hide any visible global tooltip without awaiting the call, then re-render
    /// so IsAdminRoute is re-checked.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        _ = JS.InvokeVoidAsync("hideGlobalTooltip");
        InvokeAsync(StateHasChanged);
    }

    private void GoHome()
    {
        var uri  = new Uri(Navigation.Uri);
        var path = uri.AbsolutePath;
        // Already at the root, so the template is asked to return to its top level instead of
        // navigating to the same path.
        if (path == "/")
            TemplateState.NavigateToTop();
        else
            Navigation.NavigateTo("/", forceLoad: false, replace: false);
    }
}
