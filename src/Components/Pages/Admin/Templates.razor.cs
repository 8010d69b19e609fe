/*
 * Renders the Blazor admin page at /admin/templates, where designers list, add, edit, copy,
 * publish, set as default and delete dashboard templates. OnInitializedAsync loads tooltip texts,
 * then templates and data sources from ConfigService, and clears isLoading. BuildRenderTree draws
 * the list plus up to three modals, each shown by its own bool flag. Event handlers change those
 * flags and the matching state fields, and the next render reads them. Each handler that writes
 * data first refuses in read-only Designer mode and reports into its own modal's or the list's
 * message field. After a successful change it replaces the templates list with a fresh fetch
 * instead of patching rows locally.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages.Admin;

/// <summary>
/// Beyond this policy, BuildRenderTree checks AuthState for login and designer access. When that
/// check fails, the page renders only an access-denied box.
/// </summary>
[Authorize(Policy = "DesignerAccess")]
[Route("/admin/templates")]
public class Templates : ComponentBase
{
    /// <summary>
    /// Supplies IsLoggedIn, HasDesignerAccess, IsDesignerReadOnly and CurrentUser. The user is
    /// needed for the creation fields, the copy owner and audit names.
    /// </summary>
    [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// All template and data source reads and writes go through this service. Its list is refetched
    /// after each successful change.
    /// </summary>
    [Inject] private ConfigService ConfigService { get; set; } = default!;
    [Inject] private AuditService AuditService { get; set; } = default!;
    [Inject] private ErrorLogService ErrorLog { get; set; } = default!;
    /// <summary>
    /// Get is called many times during every render, so EnsureLoadedAsync is awaited in
    /// OnInitializedAsync before anything else loads.
    /// </summary>
    [Inject] private TooltipTextService TooltipTextSvc { get; set; } = default!;

    // Builds a RenderFragment that renders an inline info icon (ⓘ) with a tooltip
    // pulled from the tooltip text service.
    private RenderFragment InfoIcon(string key) => builder =>
    {
        // When no text exists for the key, the fragment emits nothing, so the column header shows
        // only its label.
        var text = TooltipTextSvc.Get(key);
        if (string.IsNullOrEmpty(text)) return;

        // A RenderFragment passed to AddContent is rendered in its own region, so these sequence
        // numbers only have to stay stable within this fragment and cannot clash with the page's
        // numbers.
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "admin-th-info");
        builder.AddAttribute(2, "data-info", text);
        builder.AddContent(3, "ⓘ");
        builder.CloseElement();
    };

    // ── State ─────────────────────────────────────────────────────────────────

    private bool isLoading = true;
    /// <summary>
    /// Replaced wholesale by GetAllTemplatesAsync after every successful copy, default change,
    /// publish toggle, delete and save. TogglePublished is the only code that changes a row object
    /// in place.
    /// </summary>
    private List<ConfigDashboardTemplate> templates = new();
    /// <summary>
    /// Loaded once at startup. Used for the Data Source column lookup and for the options of the
    /// form's select.
    /// </summary>
    private List<ConfigDataSource> dataSources = new();
    private bool showForm;
    private bool showDeleteConfirm;
    private bool isSaving;
    private bool isDeleting;
    /// <summary>
    /// A detached working copy bound to the form. TemplateKey 0 marks a new record: it drives the
    /// modal title, the creation fields and the TEMPLATE_CREATED audit entry.
    /// </summary>
    private ConfigDashboardTemplate editingTemplate = new();
    private string formError = "";
    private string deleteError = "";
    /// <summary>
    /// Shown above the table. SetDefault and TogglePublished clear it on entry and set it on
    /// refusal or failure.
    /// </summary>
    private string listMessage = "";

    // ── Copy template state ──
    private bool showCopyForm;
    private bool isCopying;
    /// <summary>
    /// Points at the list row being copied. InitiateCopy sets it before the copy modal can open,
    /// which is why ConfirmCopy dereferences it with the null-forgiving operator.
    /// </summary>
    private ConfigDashboardTemplate? copyingTemplate;
    private string copyNewName = "";
    private string copyError = "";
    // What to include in the copy — all default to true
    private bool copyIncludeIndicators = true;
    private bool copyIncludeAggregates = true;
    private bool copyIncludeFilters = true;
    private bool copyIncludeKeyedAggregates = true;
    private bool copyIncludeDetailLayouts = true;

    // ── Rendering ─────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page title is emitted before the access check, so it also appears on the
        // access-denied view.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Templates")));
        builder.CloseComponent();

        // Both conditions are checked: a logged-in user without designer access gets the same box
        // as a visitor who is not logged in.
        if (!AuthState.IsLoggedIn || !AuthState.HasDesignerAccess)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "login-container");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "login-box");
            builder.AddMarkupContent(7, "<h2>Access Denied</h2>\n");
            builder.AddMarkupContent(8, "<p>You must be logged in as an admin to view this page.</p>\n");
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "login-btn");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/login")));
            builder.AddContent(12, "Go to Login");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // Returning here is safe because admin-container has not been opened yet, so no
            // element is left unclosed.
            return;
        }

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "admin-container");

        // Read-only mode still renders every control. Only the banner warns, and the handlers
        // refuse to write when the user clicks.
        if (AuthState.IsDesignerReadOnly)
        {
            builder.AddMarkupContent(15, "<div class=\"admin-readonly-banner\">View only — read-only Designer mode is enabled. Changes cannot be saved.</div>");
        }

        // Uses the login-error styling for list-level messages, such as the publish guard's
        // refusal or a failed publish toggle.
        if (!string.IsNullOrEmpty(listMessage))
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "login-error");
            builder.AddAttribute(18, "style", "margin-bottom:1rem;");
            builder.AddContent(19, listMessage);
            builder.CloseElement();
        }

        // Page header
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "admin-page-header");
        builder.AddMarkupContent(22, "<div><h2>Dashboard Templates</h2>\n<p class=\"admin-welcome\">Create and manage dashboard templates</p></div>\n");
        builder.OpenElement(23, "div");
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "class", "admin-btn");
        builder.AddAttribute(26, "data-tooltip", TooltipTextSvc.Get("Templates_AddTemplate"));
        // AddNew only resets the form state and opens the modal; nothing is stored until Save.
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNew));
        builder.AddContent(28, "+ Add Template");
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n");
        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "class", "admin-btn-secondary");
        builder.AddAttribute(32, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddMarkupContent(34, "← Back");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Template list
        if (isLoading)
        {
            // isLoading stays true until both the templates and the data sources have loaded in
            // OnInitializedAsync, so the first render shows only this text.
            builder.AddMarkupContent(35, "<p>Loading...</p>");
        }
        else if (templates.Count == 0)
        {
            // Reached only after loading has finished, so an empty list really means no templates
            // came back from the service.
            builder.AddMarkupContent(36, "<p class=\"admin-empty\">No templates configured yet. Click Add Template to get started.</p>");
        }
        else
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "admin-table");
            builder.OpenElement(39, "table");
            builder.OpenElement(40, "thead");
            builder.OpenElement(41, "tr");
            builder.AddMarkupContent(42, "<th>Name</th>\n");
            builder.AddMarkupContent(43, "<th>Description</th>\n");
            builder.AddMarkupContent(44, "<th>Data Source</th>\n");
            builder.OpenElement(45, "th");
            builder.AddAttribute(46, "style", "width:70px; text-align:center;");
            builder.AddContent(47, "Default ");
            // The info icon appears only if the tooltip service has text for
            // Templates_InfoDefault. Otherwise the header reads just "Default ".
            builder.AddContent(48, InfoIcon("Templates_InfoDefault"));
            builder.CloseElement();
            builder.AddMarkupContent(49, "\n");
            builder.OpenElement(50, "th");
            builder.AddAttribute(51, "style", "width:80px; text-align:center;");
            builder.AddContent(52, "Published ");
            builder.AddContent(53, InfoIcon("Templates_InfoPublished"));
            builder.CloseElement();
            builder.AddMarkupContent(54, "\n");
            builder.OpenElement(55, "th");
            builder.AddAttribute(56, "style", "width:60px; text-align:center;");
            builder.AddContent(57, "Public ");
            builder.AddContent(58, InfoIcon("Templates_InfoPublic"));
            builder.CloseElement();
            builder.AddMarkupContent(59, "\n");
            builder.AddMarkupContent(60, "<th style=\"white-space:nowrap;\">Actions</th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(61, "\n");
            builder.OpenElement(62, "tbody");

            // Every iteration reuses sequence numbers 63–120 and rows carry no key. When the list
            // changes, Blazor's diff matches rows by their position.
            foreach (var template in templates)
            {
                builder.OpenElement(63, "tr");

                builder.OpenElement(64, "td");
                builder.AddContent(65, template.Name);
                builder.CloseElement();
                builder.AddMarkupContent(66, "\n");

                builder.OpenElement(67, "td");
                builder.AddContent(68, template.Description);
                builder.CloseElement();
                builder.AddMarkupContent(69, "\n");

                builder.OpenElement(70, "td");
                // Shows "Unknown" when the template's DataSourceKey matches no loaded data source,
                // for example a key of 0.
                builder.AddContent(71, GetDataSourceName(template.DataSourceKey));
                builder.CloseElement();
                builder.AddMarkupContent(72, "\n");

                builder.OpenElement(73, "td");
                builder.AddAttribute(74, "style", "text-align:center;");
                builder.AddContent(75, template.IsDefault ? "✓" : "");
                builder.CloseElement();
                builder.AddMarkupContent(76, "\n");

                builder.OpenElement(77, "td");
                builder.AddAttribute(78, "style", "text-align:center;");
                builder.AddContent(79, template.IsPublished ? "✓" : "");
                builder.CloseElement();
                builder.AddMarkupContent(80, "\n");

                builder.OpenElement(81, "td");
                builder.AddAttribute(82, "style", "text-align:center;");
                builder.AddContent(83, template.IsPublic ? "✓" : "");
                builder.CloseElement();
                builder.AddMarkupContent(84, "\n");

                builder.OpenElement(85, "td");
                builder.AddAttribute(86, "style", "white-space:nowrap;");

                builder.OpenElement(87, "button");
                builder.AddAttribute(88, "class", "admin-btn-small");
                builder.AddAttribute(89, "data-tooltip", TooltipTextSvc.Get("EditTemplate"));
                // In C# a foreach variable is fresh for each iteration, so each row's lambdas
                // capture that row's template and not the last one.
                builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditTemplate(template)));
                builder.AddContent(91, "Edit");
                builder.CloseElement();
                builder.AddMarkupContent(92, "\n");

                builder.OpenElement(93, "button");
                builder.AddAttribute(94, "class", "admin-btn-small");
                builder.AddAttribute(95, "data-tooltip", TooltipTextSvc.Get("TemplateLevels"));
                builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfigureLevels(template)));
                builder.AddContent(97, "Levels");
                builder.CloseElement();
                builder.AddMarkupContent(98, "\n");

                builder.OpenElement(99, "button");
                builder.AddAttribute(100, "class", "admin-btn-small");
                builder.AddAttribute(101, "data-tooltip", TooltipTextSvc.Get("CopyTemplate"));
                builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InitiateCopy(template)));
                builder.AddContent(103, "Copy");
                builder.CloseElement();

                // The row that is already the default gets no Set Default button, so SetDefault is
                // only offered for other rows.
                if (!template.IsDefault)
                {
                    builder.OpenElement(104, "button");
                    builder.AddAttribute(105, "class", "admin-btn-small");
                    builder.AddAttribute(106, "data-tooltip", TooltipTextSvc.Get("SetDefault"));
                    builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDefault(template)));
                    builder.AddContent(108, "Set Default");
                    builder.CloseElement();
                }

                builder.OpenElement(109, "button");
                builder.AddAttribute(110, "class", "admin-btn-small");
                builder.AddAttribute(111, "style", "min-width:6.5rem;");
                // Both the tooltip and the label follow the row's current IsPublished. A published
                // row offers Unpublish, and an unpublished row offers Publish.
                builder.AddAttribute(112, "data-tooltip", template.IsPublished
                    ? TooltipTextSvc.Get("UnpublishTemplate")
                    : TooltipTextSvc.Get("PublishTemplate"));
                builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TogglePublished(template)));
                builder.AddContent(114, template.IsPublished ? "Unpublish" : "Publish");
                builder.CloseElement();
                builder.AddMarkupContent(115, "\n");

                builder.OpenElement(116, "button");
                builder.AddAttribute(117, "class", "admin-btn-small admin-btn-danger");
                builder.AddAttribute(118, "data-tooltip", TooltipTextSvc.Get("DeleteTemplate"));
                // Delete only opens the confirmation modal. The actual removal happens in
                // ConfirmDelete.
                builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteTemplate(template)));
                builder.AddContent(120, "Delete");
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Add / Edit modal
        if (showForm)
        {
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "admin-modal-backdrop");
            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "class", "admin-modal");
            builder.OpenElement(125, "h3");
            // Tells adding from editing by the key alone. AddNew yields a template whose key is
            // treated as new, while EditTemplate copies the stored key.
            builder.AddContent(126, editingTemplate.TemplateKey == 0 ? "Add Template" : "Edit Template");
            builder.CloseElement();

            if (!string.IsNullOrEmpty(formError))
            {
                builder.OpenElement(127, "div");
                builder.AddAttribute(128, "class", "login-error");
                builder.AddContent(129, formError);
                builder.CloseElement();
            }

            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "login-field");
            builder.AddMarkupContent(132, "<label>Name</label>\n");
            builder.OpenElement(133, "input");
            builder.AddAttribute(134, "type", "text");
            builder.AddAttribute(135, "placeholder", "e.g. Project Dashboard");
            // The value plus onchange binder pair is two-way binding. The field is written when
            // the input fires change, not on each keystroke, and SetUpdatesAttributeName tells the
            // renderer that the binder keeps "value" in sync.
            builder.AddAttribute(136, "value", BindConverter.FormatValue(editingTemplate.Name));
            builder.AddAttribute(137, "onchange", EventCallback.Factory.CreateBinder(this, value => editingTemplate.Name = value, editingTemplate.Name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(138, "\n\n");

            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "login-field");
            builder.AddMarkupContent(141, "<label>Description</label>\n");
            builder.OpenElement(142, "input");
            builder.AddAttribute(143, "type", "text");
            builder.AddAttribute(144, "placeholder", "Brief description");
            builder.AddAttribute(145, "value", BindConverter.FormatValue(editingTemplate.Description));
            builder.AddAttribute(146, "onchange", EventCallback.Factory.CreateBinder(this, value => editingTemplate.Description = value, editingTemplate.Description));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(147, "\n\n");

            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "login-field");
            builder.AddMarkupContent(150, "<label>Data Source</label>\n");
            builder.OpenElement(151, "select");
            // The binder parses the chosen option's string back into DataSourceKey. The
            // placeholder's "0" becomes 0, which SaveTemplate rejects with "Please select a data
            // source."
            builder.AddAttribute(152, "value", BindConverter.FormatValue(editingTemplate.DataSourceKey));
            builder.AddAttribute(153, "onchange", EventCallback.Factory.CreateBinder(this, value => editingTemplate.DataSourceKey = value, editingTemplate.DataSourceKey));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(154, "option");
            builder.AddAttribute(155, "value", "0");
            builder.AddContent(156, "-- Select Data Source --");
            builder.CloseElement();
            foreach (var d in dataSources)
            {
                builder.OpenElement(157, "option");
                // Each option's value is the data source's integer key, so picking one sets
                // editingTemplate.DataSourceKey to that key.
                builder.AddAttribute(158, "value", d.DataSourceKey);
                builder.AddContent(159, d.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(160, "\n\n");

            builder.OpenElement(161, "div");
            builder.AddAttribute(162, "class", "login-field");
            builder.OpenElement(163, "div");
            builder.AddAttribute(164, "class", "checkbox-field");
            builder.OpenElement(165, "input");
            builder.AddAttribute(166, "type", "checkbox");
            builder.AddAttribute(167, "id", "isPublic");
            // Checkbox binding uses "checked" rather than "value", so the binder receives a bool
            // for IsPublic.
            builder.AddAttribute(168, "checked", BindConverter.FormatValue(editingTemplate.IsPublic));
            builder.AddAttribute(169, "onchange", EventCallback.Factory.CreateBinder(this, value => editingTemplate.IsPublic = value, editingTemplate.IsPublic));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(170, "\n");
            builder.AddMarkupContent(171, "<label for=\"isPublic\">Visible to all users (Public)</label>");
            builder.CloseElement();
            builder.AddMarkupContent(172, "\n");
            builder.AddMarkupContent(173, "<span class=\"field-hint\" style=\"margin-top:0.3rem; display:block;\">If unchecked, only users explicitly shared this template can see it.</span>");
            builder.CloseElement();
            builder.AddMarkupContent(174, "\n\n");

            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "login-field");
            builder.AddMarkupContent(177, "<label>Default Tile Size <span class=\"field-hint\">(pixels, applied when template loads)</span></label>\n");
            builder.OpenElement(178, "input");
            builder.AddAttribute(179, "type", "number");
            // min and max are only browser hints for the number input. The binder assigns whatever
            // integer it parses, and this page does no range check before saving.
            builder.AddAttribute(180, "min", "100");
            builder.AddAttribute(181, "max", "400");
            // InvariantCulture makes formatting and parsing independent of the server's culture,
            // so the number round-trips the same way for every user.
            builder.AddAttribute(182, "value", BindConverter.FormatValue(editingTemplate.DefaultTileSize, CultureInfo.InvariantCulture));
            builder.AddAttribute(183, "onchange", EventCallback.Factory.CreateBinder(this, value => editingTemplate.DefaultTileSize = value, editingTemplate.DefaultTileSize, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(184, "\n\n");

            builder.OpenElement(185, "div");
            builder.AddAttribute(186, "class", "login-field");
            builder.AddMarkupContent(187, "<label>Maximum Tile Size <span class=\"field-hint\">(pixels, upper limit of the tile slider)</span></label>\n");
            builder.OpenElement(188, "input");
            builder.AddAttribute(189, "type", "number");
            builder.AddAttribute(190, "min", "100");
            builder.AddAttribute(191, "max", "600");
            builder.AddAttribute(192, "value", BindConverter.FormatValue(editingTemplate.MaxTileSize, CultureInfo.InvariantCulture));
            builder.AddAttribute(193, "onchange", EventCallback.Factory.CreateBinder(this, value => editingTemplate.MaxTileSize = value, editingTemplate.MaxTileSize, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(194, "\n\n");

            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "class", "admin-modal-actions");
            builder.OpenElement(197, "button");
            builder.AddAttribute(198, "class", "admin-btn");
            builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveTemplate));
            // Blazor omits a boolean attribute whose value is false. The button is therefore
            // disabled only while SaveTemplate is running, which blocks a second click during the
            // awaits.
            builder.AddAttribute(200, "disabled", isSaving);
            builder.AddContent(201, isSaving ? "Saving..." : "Save");
            builder.CloseElement();
            builder.AddMarkupContent(202, "\n");
            builder.OpenElement(203, "button");
            builder.AddAttribute(204, "class", "admin-btn-secondary");
            builder.AddAttribute(205, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelForm));
            builder.AddContent(206, "Cancel");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // Copy modal
        if (showCopyForm)
        {
            builder.OpenElement(207, "div");
            builder.AddAttribute(208, "class", "admin-modal-backdrop");
            builder.OpenElement(209, "div");
            builder.AddAttribute(210, "class", "admin-modal");
            builder.AddMarkupContent(211, "<h3>Copy Template</h3>\n");
            builder.OpenElement(212, "p");
            builder.AddAttribute(213, "style", "font-size:0.85rem; color:#555; margin-bottom:1rem;");
            builder.AddMarkupContent(214, "\nCopying ");
            builder.OpenElement(215, "strong");
            // The null-conditional guards the render against copyingTemplate being null. In
            // practice InitiateCopy sets it before showCopyForm turns true.
            builder.AddContent(216, copyingTemplate?.Name);
            builder.CloseElement();
            builder.AddMarkupContent(217, ". Levels, fields and joins are always copied.\nChoose what else to include:\n");
            builder.CloseElement();

            if (!string.IsNullOrEmpty(copyError))
            {
                builder.OpenElement(218, "div");
                builder.AddAttribute(219, "class", "login-error");
                builder.AddContent(220, copyError);
                builder.CloseElement();
            }

            builder.OpenElement(221, "div");
            builder.AddAttribute(222, "class", "login-field");
            builder.AddMarkupContent(223, "<label>New Template Name</label>\n");
            builder.OpenElement(224, "input");
            builder.AddAttribute(225, "type", "text");
            // With a null copyingTemplate this would read just "e.g. Copy of ", because
            // concatenating null adds nothing.
            builder.AddAttribute(226, "placeholder", "e.g. Copy of " + copyingTemplate?.Name);
            builder.AddAttribute(227, "value", BindConverter.FormatValue(copyNewName));
            builder.AddAttribute(228, "onchange", EventCallback.Factory.CreateBinder(this, value => copyNewName = value, copyNewName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(229, "\n\n");

            // One style string is shared by all five option labels, so changing it restyles every
            // checkbox row at once.
            const string optionStyle = "display:flex; align-items:center; gap:0.5rem; font-size:0.9rem; cursor:pointer;";

            builder.OpenElement(230, "div");
            builder.AddAttribute(231, "style", "display:flex; flex-direction:column; gap:0.5rem; margin:0.75rem 0;");

            builder.OpenElement(232, "label");
            builder.AddAttribute(233, "style", optionStyle);
            builder.OpenElement(234, "input");
            builder.AddAttribute(235, "type", "checkbox");
            // Each checkbox binds one include flag, and ConfirmCopy passes those flags to
            // CopyTemplateAsync in the same order.
            builder.AddAttribute(236, "checked", BindConverter.FormatValue(copyIncludeIndicators));
            builder.AddAttribute(237, "onchange", EventCallback.Factory.CreateBinder(this, value => copyIncludeIndicators = value, copyIncludeIndicators));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(238, " Indicators\n");
            builder.CloseElement();
            builder.AddMarkupContent(239, "\n");

            builder.OpenElement(240, "label");
            builder.AddAttribute(241, "style", optionStyle);
            builder.OpenElement(242, "input");
            builder.AddAttribute(243, "type", "checkbox");
            builder.AddAttribute(244, "checked", BindConverter.FormatValue(copyIncludeAggregates));
            builder.AddAttribute(245, "onchange", EventCallback.Factory.CreateBinder(this, value => copyIncludeAggregates = value, copyIncludeAggregates));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(246, " Aggregates (progress fill)\n");
            builder.CloseElement();
            builder.AddMarkupContent(247, "\n");

            builder.OpenElement(248, "label");
            builder.AddAttribute(249, "style", optionStyle);
            builder.OpenElement(250, "input");
            builder.AddAttribute(251, "type", "checkbox");
            builder.AddAttribute(252, "checked", BindConverter.FormatValue(copyIncludeFilters));
            builder.AddAttribute(253, "onchange", EventCallback.Factory.CreateBinder(this, value => copyIncludeFilters = value, copyIncludeFilters));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(254, " Filters\n");
            builder.CloseElement();
            builder.AddMarkupContent(255, "\n");

            builder.OpenElement(256, "label");
            builder.AddAttribute(257, "style", optionStyle);
            builder.OpenElement(258, "input");
            builder.AddAttribute(259, "type", "checkbox");
            builder.AddAttribute(260, "checked", BindConverter.FormatValue(copyIncludeKeyedAggregates));
            builder.AddAttribute(261, "onchange", EventCallback.Factory.CreateBinder(this, value => copyIncludeKeyedAggregates = value, copyIncludeKeyedAggregates));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(262, " Alerts / Keyed Aggregates\n");
            builder.CloseElement();
            builder.AddMarkupContent(263, "\n");

            builder.OpenElement(264, "label");
            builder.AddAttribute(265, "style", optionStyle);
            builder.OpenElement(266, "input");
            builder.AddAttribute(267, "type", "checkbox");
            builder.AddAttribute(268, "checked", BindConverter.FormatValue(copyIncludeDetailLayouts));
            builder.AddAttribute(269, "onchange", EventCallback.Factory.CreateBinder(this, value => copyIncludeDetailLayouts = value, copyIncludeDetailLayouts));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(270, " Detail Page Layouts\n");
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(271, "\n\n");
            builder.AddMarkupContent(272, "<p style=\"font-size:0.78rem; color:#aaa; margin-bottom:0.5rem;\">\nThe copy will not be published and will not inherit access permissions — assign those separately after copying.\n</p>\n\n");

            builder.OpenElement(273, "div");
            builder.AddAttribute(274, "class", "admin-modal-actions");
            builder.OpenElement(275, "button");
            builder.AddAttribute(276, "class", "admin-btn");
            builder.AddAttribute(277, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmCopy));
            // Disabled while the copy call is awaited, which prevents a double submit that could
            // create two copies.
            builder.AddAttribute(278, "disabled", isCopying);
            builder.AddContent(279, isCopying ? "Copying..." : "Copy Template");
            builder.CloseElement();
            builder.AddMarkupContent(280, "\n");
            builder.OpenElement(281, "button");
            builder.AddAttribute(282, "class", "admin-btn-secondary");
            builder.AddAttribute(283, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelCopy));
            builder.AddContent(284, "Cancel");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // Delete confirmation modal
        if (showDeleteConfirm)
        {
            builder.OpenElement(285, "div");
            builder.AddAttribute(286, "class", "admin-modal-backdrop");
            builder.OpenElement(287, "div");
            builder.AddAttribute(288, "class", "admin-modal");
            builder.AddMarkupContent(289, "<h3>Confirm Delete</h3>\n");
            builder.OpenElement(290, "p");
            builder.AddContent(291, "Are you sure you want to delete ");
            builder.OpenElement(292, "strong");
            // Shows the name of the row that DeleteTemplate stored. ConfirmDelete later deletes by
            // the same object's key.
            builder.AddContent(293, deletingTemplate?.Name);
            builder.CloseElement();
            builder.AddContent(294, "?");
            builder.CloseElement();
            builder.AddMarkupContent(295, "\n");
            builder.AddMarkupContent(296, "<p class=\"admin-warning\">This will also delete all levels and fields configured for this template.</p>");

            if (!string.IsNullOrEmpty(deleteError))
            {
                builder.OpenElement(297, "div");
                builder.AddAttribute(298, "class", "login-error");
                builder.AddContent(299, deleteError);
                builder.CloseElement();
            }

            builder.OpenElement(300, "div");
            builder.AddAttribute(301, "class", "admin-modal-actions");
            builder.OpenElement(302, "button");
            builder.AddAttribute(303, "class", "admin-btn admin-btn-danger");
            builder.AddAttribute(304, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
            builder.AddAttribute(305, "disabled", isDeleting);
            builder.AddContent(306, isDeleting ? "Deleting..." : "Delete");
            builder.CloseElement();
            builder.AddMarkupContent(307, "\n");
            builder.OpenElement(308, "button");
            builder.AddAttribute(309, "class", "admin-btn-secondary");
            // Cancel only hides the modal. deletingTemplate keeps its old value until the next
            // DeleteTemplate overwrites it.
            builder.AddAttribute(310, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showDeleteConfirm = false));
            builder.AddContent(311, "Cancel");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // Closes admin-container, which was opened only on the authorised path. The access-denied
        // path returns before it.
        builder.CloseElement();
    }

    // ── Lifecycle ─────────────────────────────────────────────────────────────

    protected override async Task OnInitializedAsync()
    {
        // Load external tooltip texts first, so column headers render with their
        // admin-defined tooltips on the very first render (no flicker/re-render).
        await TooltipTextSvc.EnsureLoadedAsync();

        // Templates and data sources load one after the other. The list cannot show names before
        // both are in, because isLoading only clears afterwards.
        templates = await ConfigService.GetAllTemplatesAsync();
        dataSources = await ConfigService.GetDataSourcesAsync();
        // Clearing the flag here triggers the render that replaces "Loading..." with the table or
        // the empty message.
        isLoading = false;
    }

    // ── Data Source helper ────────────────────────────────────────────────────

    private string GetDataSourceName(int dataSourceKey)
        => dataSources.FirstOrDefault(d => d.DataSourceKey == dataSourceKey)?.Name
           ?? "Unknown";

    // ── Add / Edit ────────────────────────────────────────────────────────────

    private void AddNew()
    {
        // A brand-new instance drops anything left over from a previous edit, such as a key, name
        // or creation data.
        editingTemplate = new ConfigDashboardTemplate();
        formError = "";
        showForm = true;
    }

    /// <summary>
    /// Every property is copied into a new object, so edits typed into the form never touch the
    /// list row until Save refetches. Any property of ConfigDashboardTemplate not named below takes
    /// its default value in the copy and is saved that way.
    /// </summary>
    private void EditTemplate(ConfigDashboardTemplate template)
    {
        // Work on a copy so Cancel doesn't update the list
        editingTemplate = new ConfigDashboardTemplate
        {
            TemplateKey           = template.TemplateKey,
            Name                  = template.Name,
            Description           = template.Description,
            DataSourceKey         = template.DataSourceKey,
            IsDefault             = template.IsDefault,
            IsPublished           = template.IsPublished,
            IsPublic              = template.IsPublic,
            CreatedByUserKey      = template.CreatedByUserKey,
            CreatedDate           = template.CreatedDate,
            DefaultTileSize       = template.DefaultTileSize,
            MaxTileSize           = template.MaxTileSize
        };
        // Clears the error from a previous open, so a failed validation does not reappear when
        // another template is edited.
        formError = "";
        showForm = true;
    }

    // ── Levels ────────────────────────────────────────────────────────────────

    private void ConfigureLevels(ConfigDashboardTemplate template)
    {
        // Levels are managed on a separate page keyed by the template's key, for example
        // /admin/templates/7/levels for key 7.
        Navigation.NavigateTo($"/admin/templates/{template.TemplateKey}/levels");
    }

    // ── Copy template ─────────────────────────────────────────────────────────

    private void InitiateCopy(ConfigDashboardTemplate template)
    {
        // Keeps a reference to the list row itself. Only its TemplateKey and Name are read later,
        // by the modal and ConfirmCopy.
        copyingTemplate               = template;
        // Prefills a suggested name. For a template named "Sales" the field starts as "Copy of
        // Sales".
        copyNewName                   = "Copy of " + template.Name;
        copyError                     = "";
        copyIncludeIndicators         = true;
        copyIncludeAggregates         = true;
        copyIncludeFilters            = true;
        copyIncludeKeyedAggregates    = true;
        copyIncludeDetailLayouts      = true;
        showCopyForm                  = true;
    }

    private async Task ConfirmCopy()
    {
        // The checks run in this order: read-only mode, then an empty name, then a missing user.
        // The first one that fails sets copyError and stops without calling the service.
        if (AuthState.IsDesignerReadOnly)
        {
            copyError = "Read-only mode is enabled — changes cannot be saved.";
            return;
        }

        // Rejects null, empty and whitespace-only names. Surrounding spaces are trimmed when the
        // name is sent, so "  Q3  " is copied as "Q3".
        if (string.IsNullOrWhiteSpace(copyNewName))
        {
            copyError = "Please enter a name for the new template.";
            return;
        }

        var user = AuthState.CurrentUser;
        if (user == null)
        {
            copyError = "Session expired — please log in again.";
            return;
        }

        // Set only after every check passes, so a refusal never leaves the button stuck on
        // "Copying...".
        isCopying = true;
        copyError = "";

        // The service reports failure by returning a message. A null result is treated as success.
        var error = await ConfigService.CopyTemplateAsync(
            copyingTemplate!.TemplateKey,
            copyNewName.Trim(),
            copyIncludeIndicators,
            copyIncludeAggregates,
            copyIncludeFilters,
            copyIncludeKeyedAggregates,
            copyIncludeDetailLayouts,
            user.UserKey);

        // On failure the modal stays open with the message and the button is enabled again, so the
        // user can change the name and retry.
        if (error != null)
        {
            copyError = error;
            isCopying = false;
            return;
        }

        // The list is refetched so the new template appears. The modal closes only after that
        // fetch completes.
        templates = await ConfigService.GetAllTemplatesAsync();
        isCopying = false;
        showCopyForm = false;
    }

    /// <summary>
    /// Clearing copyError is not strictly needed, since InitiateCopy also clears it, but it leaves
    /// no stale message behind.
    /// </summary>
    private void CancelCopy()
    {
        showCopyForm = false;
        copyError = "";
    }

    private async Task SetDefault(ConfigDashboardTemplate template)
    {
        // Refuses in read-only mode and reports on the list, because no modal is open for this
        // action.
        if (AuthState.IsDesignerReadOnly) { listMessage = "Read-only mode is enabled — changes cannot be saved."; return; }
        listMessage = "";
        // After setting the default in the service, the list is refetched so each row's IsDefault
        // and its Set Default button reflect the stored state, without any local flag changes.
        await ConfigService.SetDefaultTemplateAsync(template.TemplateKey);
        templates = await ConfigService.GetAllTemplatesAsync();
    }

    // ── Published toggle ──────────────────────────────────────────────────────

    private async Task TogglePublished(ConfigDashboardTemplate template)
    {
        // Same read-only refusal as SetDefault, reported on the list message.
        if (AuthState.IsDesignerReadOnly) { listMessage = "Read-only mode is enabled — changes cannot be saved."; return; }
        listMessage = "";
        // Guard: don't allow publishing a template with no levels
        if (!template.IsPublished)
        {
            var levels = await ConfigService.GetTemplateLevelsAsync(template.TemplateKey);
            // An empty level collection blocks publishing. The row is left unchanged and the user
            // sees the message above the table.
            if (!levels.Any())
            {
                listMessage = "Cannot publish a template with no levels configured.";
                return;
            }
        }

        // The old value is kept so the catch block can undo the optimistic flip if the save
        // throws.
        var previous = template.IsPublished;
        // The list's row object itself is flipped, so the whole template, with the new flag, is
        // what gets saved.
        template.IsPublished = !template.IsPublished;

        try
        {
            // On success the refetch below replaces the list, so the row shown comes from stored
            // data rather than from the flipped object.
            await ConfigService.SaveTemplateAsync(template);
            // Refetch the list so the row reflects the canonical stored state — mirrors
            // how SetDefault handles state updates. This avoids any edge case where the
            // optimistic local mutation and the server's view of the row drift apart.
            templates = await ConfigService.GetAllTemplatesAsync();
        }
        catch
        {
            // Restore prior state and surface the failure.
            template.IsPublished = previous;
            // The flag has already been restored, so the row's button and check mark still show
            // the old state next to this message.
            listMessage = "Failed to update published status for \"" + template.Name + "\".";
        }
    }

    // ── Delete ────────────────────────────────────────────────────────────────

    private void DeleteTemplate(ConfigDashboardTemplate template)
    {
        // Only records the target and opens the confirmation. Clearing deleteError keeps a failure
        // from a previous attempt from showing.
        deletingTemplate = template;
        deleteError = "";
        showDeleteConfirm = true;
    }

    /// <summary>
    /// Set by DeleteTemplate and read by the delete modal and ConfirmDelete. Cancel leaves it
    /// unchanged.
    /// </summary>
    private ConfigDashboardTemplate? deletingTemplate;

    /// <summary>
    /// Runs the read-only check first, then the null target check. The delete call, audit entry and
    /// refetch happen only when both pass, and the finally block re-enables the button on every
    /// path after the flag is set.
    /// </summary>
    private async Task ConfirmDelete()
    {
        if (AuthState.IsDesignerReadOnly) { deleteError = "Read-only mode is enabled — changes cannot be saved."; return; }
        // Without a target there is nothing to delete, so the modal simply closes.
        if (deletingTemplate == null) { showDeleteConfirm = false; return; }

        isDeleting  = true;
        deleteError = "";

        try
        {
            // As with copying, a non-null string is a failure message and null is success. Thrown
            // exceptions are handled separately below.
            var error = await ConfigService.DeleteTemplateAsync(deletingTemplate.TemplateKey);

            // A returned error keeps the modal open and shows the message. No audit entry is
            // written and the list is not refetched.
            if (error != null)
            {
                deleteError = error;
                // isDeleting reset in finally — avoid duplicate assignment
                return;
            }

            // Falls back to "unknown" when the session has no user, so the audit entry always has
            // a name.
            var username = AuthState.CurrentUser?.Username ?? "unknown";
            // Logged only after the service reports success, with the name taken from the object
            // captured when Delete was clicked.
            AuditService.Log("TEMPLATE_DELETED", username, deletingTemplate.Name);
            // Refetching drops the deleted row. Closing the modal afterwards means the list is
            // already current when it disappears.
            templates = await ConfigService.GetAllTemplatesAsync();
            showDeleteConfirm = false;
        }
        catch (Exception ex)
        {
            // The exception goes to the error log under the "Templates" source, and its message is
            // shown in the modal as "Delete failed: …".
            ErrorLog.Log("Templates", ex, null, null, AuthState.CurrentUser?.Username);
            deleteError = "Delete failed: " + ex.Message;
        }
        finally
        {
            isDeleting = false;
        }
    }

    // ── Save ──────────────────────────────────────────────────────────────────

    private async Task SaveTemplate()
    {
        // The checks run in this order: read-only mode, name, data source, then user. Each failure
        // sets formError and returns before isSaving is set.
        if (AuthState.IsDesignerReadOnly) { formError = "Read-only mode is enabled — changes cannot be saved."; return; }
        if (string.IsNullOrWhiteSpace(editingTemplate.Name))
        {
            formError = "Please enter a name for this template.";
            return;
        }

        // 0 is the placeholder option's value, so a form saved without choosing a data source
        // stops here.
        if (editingTemplate.DataSourceKey == 0)
        {
            formError = "Please select a data source.";
            return;
        }

        // A missing user is treated as an expired session. It is checked before saving because a
        // new template needs the user's key.
        var user = AuthState.CurrentUser;
        if (user == null)
        {
            formError = "Session expired — please log in again.";
            return;
        }

        isSaving  = true;
        formError = "";

        // Creation fields are set only for new records. Edits keep the CreatedByUserKey and
        // CreatedDate that EditTemplate copied from the row.
        if (editingTemplate.TemplateKey == 0)
        {
            editingTemplate.CreatedByUserKey = user.UserKey;
            editingTemplate.CreatedDate      = DateTime.Now;
        }

        // Captured before the save call, so the audit decision below does not depend on anything
        // SaveTemplateAsync does to the object.
        bool isNew = editingTemplate.TemplateKey == 0;
        await ConfigService.SaveTemplateAsync(editingTemplate);
        // The list is refetched so a new row appears and an edited row shows its stored values.
        templates = await ConfigService.GetAllTemplatesAsync();

        if (isNew)
        {
            var username = AuthState.CurrentUser?.Username ?? "unknown";
            // Only creation is audited here. Edits to existing templates write no audit entry from
            // this page.
            AuditService.Log("TEMPLATE_CREATED", username, editingTemplate.Name);
        }

        // The modal closes only after saving and refetching, so the reopened list is already up to
        // date.
        isSaving  = false;
        showForm  = false;
    }

    /// <summary>
    /// Discards the detached editingTemplate by closing the form. The list was never changed, so
    /// nothing needs restoring.
    /// </summary>
    private void CancelForm() { showForm = false; formError = ""; }

    // ── Navigation ────────────────────────────────────────────────────────────

    private void GoBack() => Navigation.NavigateTo("/admin");
}
