/*
 * Admin-only settings page that loads the organisation-wide appearance and security settings, lets
 * an admin edit them in a form, and writes them back. OnInitializedAsync copies the in-memory
 * values from AppearanceSvc.Current into private fields, and the form binds each input to one of
 * those fields. Save then reads the stored settings row through ConfigService, builds a new row
 * from the stored install fields plus the edited values, persists it, and hands it to
 * AppearanceSvc.Apply. The markup is built in code in BuildRenderTree, and the isLoading, isSaving
 * and saveMessage fields decide which parts of the form appear.
 */
using System.Globalization;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace VisualNavigator.Components.Pages.Admin
{
    /// <summary>
    /// The policy check runs when the route is reached, and BuildRenderTree also checks AuthState
    /// itself, so a user who is not logged in or not an admin sees only the access-denied box.
    /// </summary>
    [Authorize(Policy = "AdminOnly")]
    [Route("/admin/appearance")]
    public class Appearance : ComponentBase
    {
        [Inject] private AppAuthStateProvider AuthState         { get; set; } = null!;
        [Inject] private NavigationManager    Navigation        { get; set; } = null!;
        [Inject] private ConfigService        ConfigService     { get; set; } = null!;
        /// <summary>
        /// Supplies the current settings when the page opens, and receives the saved row through
        /// Apply so other readers of Current see the new values without reloading from storage.
        /// </summary>
        [Inject] private AppearanceService    AppearanceSvc     { get; set; } = null!;
        /// <summary>
        /// Tooltip texts are looked up by key while rendering, and OnInitializedAsync awaits
        /// EnsureLoadedAsync before the form is shown.
        /// </summary>
        [Inject] private TooltipTextService   TooltipTextSvc    { get; set; } = null!;

        /// <summary>
        /// Stays true until OnInitializedAsync has copied the stored values. Until then only the
        /// loading text is rendered, so the placeholder defaults below never reach the form.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// True while Save is running. It disables the Save button and changes its label so a
        /// second click cannot start an overlapping save.
        /// </summary>
        private bool isSaving;
        /// <summary>
        /// An empty string hides the success banner. Save clears it when it starts and sets it only
        /// after the row has been written.
        /// </summary>
        private string saveMessage = string.Empty;

        /// <summary>
        /// Initial values that OnInitializedAsync replaces before the form is displayed. Each field
        /// is both the value an input shows and the value Save writes.
        /// </summary>
        private string bodyFont = "Outfit";
        private string monoFont = "DM Mono";
        private int passwordExpiryDays = 365;
        private int sessionTimeoutMinutes = 30;
        private bool tileHoverLift = true;
        private bool tileHoverHighlight = false;
        private bool allowSelfRegistration = false;
        private bool readOnlyDesignerMode = false;

        /// <summary>
        /// Options for the body font dropdown, in display order. Each entry is both the option
        /// value and its visible text, so the exact string selected here is what gets saved.
        /// </summary>
        private static readonly List<string> BodyFonts = new()
        {
            "Outfit", "Inter", "Roboto", "Open Sans", "Lato", "Nunito", "Source Sans 3", "Helvetica Neue"
        };

        /// <summary>
        /// Options for the monospace dropdown, used the same way as BodyFonts.
        /// </summary>
        private static readonly List<string> MonoFonts = new()
        {
            "DM Mono", "JetBrains Mono", "Fira Code", "Source Code Pro", "Cascadia Code", "Consolas", "Courier New"
        };

        /// <summary>
        /// Sequence numbers are fixed constants tied to a position in the code, not counters. The
        /// option elements inside each loop reuse the same numbers on every pass, which is what
        /// Blazor's diffing expects. New elements need their own unused numbers, and every
        /// OpenElement must be matched by a CloseElement in the same branch.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // Sets the browser tab title through the PageTitle component, before the permission
            // check, so denied users get the same title.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Appearance")));
            builder.CloseComponent();

            // Returns before the outer container is opened, so the early exit leaves no element
            // unclosed.
            if (!AuthState.IsLoggedIn || !AuthState.IsAdmin)
            {
                builder.AddMarkupContent(3, "<div class=\"login-container\"><div class=\"login-box\"><h2>Access Denied</h2>\n            <p>You do not have permission to view this page.</p></div></div>");
                return;
            }

            // Outer container for the whole admin page. The final CloseElement at the end of the
            // method closes it in both the loading and the loaded case.
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "admin-container");

            // Page header with back button
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "admin-page-header");
            builder.AddMarkupContent(8, "<div><h2>Appearance</h2>\n                <p class=\"admin-welcome\">Configure fonts and display style for all users</p></div>\n            ");
            builder.OpenElement(9, "div");
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "class", "admin-btn-secondary");
            builder.AddAttribute(12, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
            // Navigates away through GoBack without saving, so edits not yet saved are dropped.
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddMarkupContent(14, "← Back");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Shown above the form only after a successful Save has set the message.
            if (!string.IsNullOrEmpty(saveMessage))
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "form-success");
                builder.AddAttribute(17, "style", "max-width:640px;");
                builder.AddContent(18, saveMessage);
                builder.CloseElement();
            }

            // The form and the Save button are rendered only after OnInitializedAsync has
            // finished.
            if (isLoading)
            {
                builder.AddMarkupContent(19, "<p>Loading...</p>");
            }
            else
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "appearance-grid");

                // Fonts
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "appearance-section appearance-section-span");
                builder.AddMarkupContent(24, "<div class=\"appearance-section-title\">Fonts</div>\n\n                ");
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "appearance-font-cols");

                builder.OpenElement(27, "div");
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "appearance-row");
                builder.AddMarkupContent(30, "<label>Body font</label>\n                            ");
                builder.OpenElement(31, "select");
                // The rendered value, the onchange binder and SetUpdatesAttributeName together
                // give two-way binding. The select shows bodyFont, a change writes the chosen
                // string back to bodyFont and re-renders, and the renderer treats value as updated
                // by the browser.
                builder.AddAttribute(32, "value", BindConverter.FormatValue(bodyFont));
                builder.AddAttribute(33, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => bodyFont = value, bodyFont));
                builder.SetUpdatesAttributeName("value");
                foreach (var font in BodyFonts)
                {
                    builder.OpenElement(34, "option");
                    builder.AddAttribute(35, "value", font);
                    builder.AddContent(36, font);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(37, "\n                        ");
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "appearance-preview");
                // The preview style is built from the bound font name. For example, choosing "Open
                // Sans" gives "font-family: 'Open Sans', sans-serif;", so the sample text
                // re-renders in that font as soon as the selection changes.
                builder.AddAttribute(40, "style", "font-family: '" + bodyFont + "', sans-serif;");
                builder.AddMarkupContent(41, "\n                            The quick brown fox jumps over the lazy dog — ");
                // Appends the chosen font name as plain text after the sample sentence.
                builder.AddContent(42, bodyFont);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(43, "\n\n                    ");

                builder.OpenElement(44, "div");
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "appearance-row");
                builder.AddMarkupContent(47, "<label>Monospace font</label>\n                            ");
                builder.OpenElement(48, "select");
                builder.AddAttribute(49, "value", BindConverter.FormatValue(monoFont));
                builder.AddAttribute(50, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => monoFont = value, monoFont));
                builder.SetUpdatesAttributeName("value");
                foreach (var font in MonoFonts)
                {
                    builder.OpenElement(51, "option");
                    builder.AddAttribute(52, "value", font);
                    builder.AddContent(53, font);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(54, "\n                        ");
                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "class", "appearance-preview appearance-mono-preview");
                // Same pattern as the body font preview, with monospace as the fallback family, so
                // choosing "Fira Code" renders the sample line in that font.
                builder.AddAttribute(57, "style", "font-family: '" + monoFont + "', monospace;");
                // The SQL line is only sample text for the monospace preview and is rendered, not
                // run.
                builder.AddMarkupContent(58, "\n                            SELECT * FROM Config_Users WHERE IsAdmin = 1 — ");
                builder.AddContent(59, monoFont);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(60, "\n\n            \n            ");

                // Password policy
                builder.OpenElement(61, "div");
                builder.AddAttribute(62, "class", "appearance-section");
                builder.AddMarkupContent(63, "<div class=\"appearance-section-title\">Password policy</div>\n                ");
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "appearance-row");
                builder.AddMarkupContent(66, "<label>Password expiry (days)</label>\n                    ");
                builder.OpenElement(67, "input");
                builder.AddAttribute(68, "type", "number");
                // The min and max attributes only steer the browser's number input. The only range
                // check in this class is in Save, where a negative value becomes 0.
                builder.AddAttribute(69, "min", "0");
                builder.AddAttribute(70, "max", "3650");
                builder.AddAttribute(71, "style", "width: 100px;");
                builder.AddAttribute(72, "value", BindConverter.FormatValue(passwordExpiryDays, CultureInfo.InvariantCulture));
                // Parses the typed text as an int using the invariant culture, so digits are read
                // the same way whatever the server culture is.
                builder.AddAttribute(73, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => passwordExpiryDays = value, passwordExpiryDays, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(74, "\n                ");
                builder.AddMarkupContent(75, "<p class=\"appearance-hint\">Set to 0 to disable password expiry.</p>");
                builder.CloseElement();
                builder.AddMarkupContent(76, "\n\n            \n            ");

                // Session security
                builder.OpenElement(77, "div");
                builder.AddAttribute(78, "class", "appearance-section");
                builder.AddMarkupContent(79, "<div class=\"appearance-section-title\">Session security</div>\n                ");
                builder.OpenElement(80, "div");
                builder.AddAttribute(81, "class", "appearance-row");
                builder.AddMarkupContent(82, "<label>Session timeout (minutes)</label>\n                    ");
                builder.OpenElement(83, "input");
                builder.AddAttribute(84, "type", "number");
                // Browser-side bounds again. Save turns a negative timeout into 0 and does not
                // limit the upper end.
                builder.AddAttribute(85, "min", "0");
                builder.AddAttribute(86, "max", "480");
                builder.AddAttribute(87, "style", "width: 100px;");
                builder.AddAttribute(88, "value", BindConverter.FormatValue(sessionTimeoutMinutes, CultureInfo.InvariantCulture));
                // Same int binding as the password expiry field, writing into
                // sessionTimeoutMinutes.
                builder.AddAttribute(89, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => sessionTimeoutMinutes = value, sessionTimeoutMinutes, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(90, "\n                ");
                builder.AddMarkupContent(91, "<p class=\"appearance-hint\">Set to 0 to disable automatic logout. Users will be warned 2 minutes before timeout.</p>");
                builder.CloseElement();
                builder.AddMarkupContent(92, "\n\n            \n            ");

                // Tile hover
                builder.OpenElement(93, "div");
                builder.AddAttribute(94, "class", "appearance-section");
                builder.AddMarkupContent(95, "<div class=\"appearance-section-title\">Tile hover</div>\n                ");
                builder.OpenElement(96, "div");
                builder.AddAttribute(97, "class", "appearance-row");
                builder.OpenElement(98, "label");
                builder.OpenElement(99, "input");
                builder.AddAttribute(100, "type", "checkbox");
                // Checkboxes bind through checked rather than value, so the bool field follows the
                // box state on each change.
                builder.AddAttribute(101, "checked", BindConverter.FormatValue(tileHoverLift));
                builder.AddAttribute(102, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => tileHoverLift = value, tileHoverLift));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddContent(103, " Lift tile on hover");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(104, "\n                ");
                builder.OpenElement(105, "div");
                builder.AddAttribute(106, "class", "appearance-row");
                builder.OpenElement(107, "label");
                builder.OpenElement(108, "input");
                builder.AddAttribute(109, "type", "checkbox");
                builder.AddAttribute(110, "checked", BindConverter.FormatValue(tileHoverHighlight));
                builder.AddAttribute(111, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => tileHoverHighlight = value, tileHoverHighlight));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddContent(112, " Highlight tile colour on hover");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(113, "\n                ");
                // These two checkboxes set only the organisation defaults, which are stored in the
                // same settings row as everything else on this page.
                builder.AddMarkupContent(114, "<p class=\"appearance-hint\">Organisation defaults. Each user can override these on their preferences page.</p>");
                builder.CloseElement();
                builder.AddMarkupContent(115, "\n\n            \n            ");

                // Public registration
                builder.OpenElement(116, "div");
                builder.AddAttribute(117, "class", "appearance-section");
                builder.AddMarkupContent(118, "<div class=\"appearance-section-title\">Public registration</div>\n                ");
                builder.OpenElement(119, "div");
                builder.AddAttribute(120, "class", "appearance-row");
                builder.OpenElement(121, "label");
                builder.OpenElement(122, "input");
                builder.AddAttribute(123, "type", "checkbox");
                builder.AddAttribute(124, "checked", BindConverter.FormatValue(allowSelfRegistration));
                // The self-registration flag is stored as a plain bool. The page only records the
                // choice and does not act on it.
                builder.AddAttribute(125, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => allowSelfRegistration = value, allowSelfRegistration));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddContent(126, " Allow public self-registration");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(127, "\n                ");
                builder.AddMarkupContent(128, "<p class=\"appearance-hint\">\n                    Lets anyone create their own account (view-only, no admin/power-user rights, sees only\n                    dashboards marked public) via a Register link on the login page, or by signing in with\n                    Microsoft if Entra ID is configured. Off by default.\n                </p>");
                builder.CloseElement();
                builder.AddMarkupContent(129, "\n\n            \n            ");

                // Read-only designer mode
                builder.OpenElement(130, "div");
                builder.AddAttribute(131, "class", "appearance-section");
                builder.AddMarkupContent(132, "<div class=\"appearance-section-title\">Read-only Designer mode</div>\n                ");
                builder.OpenElement(133, "div");
                builder.AddAttribute(134, "class", "appearance-row");
                builder.OpenElement(135, "label");
                builder.OpenElement(136, "input");
                builder.AddAttribute(137, "type", "checkbox");
                builder.AddAttribute(138, "checked", BindConverter.FormatValue(readOnlyDesignerMode));
                // Like the other settings, this flag takes effect only when Save persists it and
                // passes it to AppearanceSvc.Apply.
                builder.AddAttribute(139, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => readOnlyDesignerMode = value, readOnlyDesignerMode));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddContent(140, " Lock down admin/designer pages to read-only");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(141, "\n                ");
                builder.AddMarkupContent(142, "<p class=\"appearance-hint\">\n                    When on, Users can view the Designer-tier admin pages (Templates, Levels, Fields, Filters,\n                    Data Loads, and similar) without editing them, and PowerUsers are downgraded from full edit\n                    rights on those same pages to read-only too. Only the Admin account can still save, add, or\n                    delete there. Users, Data Sources, Entra Settings, Licence, Audit Log, Error Log, Appearance,\n                    and Tile Notes are unaffected — those stay admin-only either way. Off by default.\n                </p>");
                builder.CloseElement();

                builder.CloseElement();

                builder.OpenElement(143, "button");
                builder.AddAttribute(144, "class", "admin-btn");
                builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
                // A false value leaves the disabled attribute out of the rendered button, so the
                // button is clickable whenever no save is running.
                builder.AddAttribute(146, "disabled", isSaving);
                // The label switches to "Saving..." while a save is running, giving feedback along
                // with the disabled state.
                builder.AddContent(147, isSaving ? "Saving..." : "Save");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Awaits the tooltip texts first, then copies the eight fields from the in-memory
        /// settings. isLoading is cleared last, so the next render shows the form with the loaded
        /// values instead of the placeholder defaults.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await TooltipTextSvc.EnsureLoadedAsync();
            // Read from the in-memory settings rather than storage. Save fetches the stored row
            // separately for the fields this page does not edit.
            var current = AppearanceSvc.Current;
            bodyFont = current.BodyFont;
            monoFont = current.MonoFont;
            passwordExpiryDays = current.PasswordExpiryDays;
            sessionTimeoutMinutes = current.SessionTimeoutMinutes;
            tileHoverLift = current.TileHoverLift;
            tileHoverHighlight = current.TileHoverHighlight;
            allowSelfRegistration = current.AllowSelfRegistration;
            readOnlyDesignerMode = current.ReadOnlyDesignerMode;
            isLoading = false;
        }

        /// <summary>
        /// Builds a complete settings row from the stored install fields plus the eight edited
        /// values, writes it, and then applies it in memory. Negative numbers are turned into 0 on
        /// the way, so a typed -5 for expiry days is saved as 0, and 0 or any positive number is
        /// kept as entered.
        /// </summary>
        private async Task Save()
        {
            // Setting isSaving before the first await lets Blazor re-render with the disabled
            // "Saving..." button while the storage calls run. Clearing saveMessage hides the
            // banner left by an earlier save.
            isSaving = true;
            saveMessage = string.Empty;
            // Fetches the stored row fresh on each save, because the install and licence fields
            // must come from storage, not from the values loaded when the page opened.
            var current = await ConfigService.GetAppSettingAsync();
            // A full settings row is rebuilt rather than patched, so the install and licence
            // fields (SettingKey, InstallId, InstalledAtUtc, LicenceGraceState, SetupCompleted)
            // must be copied from the stored settings, which startup and setup may have changed
            // since AppearanceSvc.Current was loaded. Leaving any of them out would overwrite it
            // with its default on save. New columns added to ConfigAppSetting need the same
            // treatment here.
            var setting = new ConfigAppSetting
            {
                SettingKey = current.SettingKey,
                InstallId = current.InstallId,
                InstalledAtUtc = current.InstalledAtUtc,
                LicenceGraceState = current.LicenceGraceState,
                SetupCompleted = current.SetupCompleted,
                BodyFont = bodyFont,
                MonoFont = monoFont,
                PasswordExpiryDays = passwordExpiryDays < 0 ? 0 : passwordExpiryDays,
                SessionTimeoutMinutes = sessionTimeoutMinutes < 0 ? 0 : sessionTimeoutMinutes,
                TileHoverLift = tileHoverLift,
                TileHoverHighlight = tileHoverHighlight,
                AllowSelfRegistration = allowSelfRegistration,
                ReadOnlyDesignerMode = readOnlyDesignerMode
            };

            // The row is written first and applied in memory only after the write has finished.
            await ConfigService.SaveAppSettingAsync(setting);
            // Passes the same object that was just written, so the in-memory settings match what
            // was stored, including the clamped numbers.
            AppearanceSvc.Apply(setting);

            isSaving = false;
            // Set after the write and apply calls complete. The re-render that follows the handler
            // shows the success banner and re-enables the button.
            saveMessage = "Appearance settings saved.";
        }

        /// <summary>
        /// Goes back to the admin landing page. The edited fields belong to this component
        /// instance, so anything not saved is discarded.
        /// </summary>
        private void GoBack() => Navigation.NavigateTo("/admin");
    }
}
