/*
 * Admin page where designers manage groups. It lists each group with the names of its dashboards
 * and users, and lets a designer add, rename or delete a group and set which templates and users
 * belong to it. OnInitializedAsync loads the published templates and all users once, and
 * LoadGroups turns each group's stored keys into name lists; each successful save or delete calls
 * LoadGroups again, so the list shows what the store holds. Each dialog is opened by a handler
 * that fills its working state and sets its show flag; its Save writes through ConfigService and
 * clears the flag, and its Cancel only clears flags. The group form and both membership panels
 * share formError and isSaving, and saving user membership also writes one audit entry per added
 * or removed member.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages.Admin
{
    /// <summary>
    /// The policy gates the route, and BuildRenderTree checks AuthState again at render time,
    /// showing an access-denied box instead of the page when the user is not logged in or lacks
    /// designer access.
    /// </summary>
    [Authorize(Policy = "DesignerAccess")]
    [Route("/admin/groups")]
    public class Groups : ComponentBase
    {
        /// <summary>
        /// The framework sets these injected services before any lifecycle method runs; `default!`
        /// only silences nullable warnings.
        /// </summary>
        [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private ConfigService ConfigService { get; set; } = default!;
        [Inject] private AuditService AuditService { get; set; } = default!;
        [Inject] private TooltipTextService TooltipTextSvc { get; set; } = default!;

        /// <summary>
        /// Stays true until OnInitializedAsync finishes, so during the first render the list area
        /// shows Loading rather than the "No groups" message.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// Shared by the group form and both membership panels; each opener clears it so a message
        /// from one dialog does not reappear in the next.
        /// </summary>
        private string formError = "";
        /// <summary>
        /// Kept apart from formError because the delete confirmation shows its own message and is
        /// not closed by CancelForms.
        /// </summary>
        private string deleteError = "";

        private List<ConfigGroup> groups = new();
        /// <summary>
        /// Holds only published templates, sorted by name, and is filled once at initialization;
        /// the template panel and the dashboard name lists both read from it.
        /// </summary>
        private List<ConfigDashboardTemplate> allTemplates = new();
        private List<ConfigUser> allUsers = new();

        // Keyed by GroupKey
        private Dictionary<int, List<string>> groupTemplateNames = new();
        /// <summary>
        /// Both maps are rebuilt from scratch by LoadGroups. Their values are display names matched
        /// against allTemplates and allUsers, so a stored key with no match in those lists adds no
        /// name.
        /// </summary>
        private Dictionary<int, List<string>> groupUserNames = new();

        // Form state
        private bool showForm = false;
        /// <summary>
        /// Working copy for the form. EditGroup copies fields into a new instance, so typing does
        /// not change the row in groups until the save completes and LoadGroups replaces the list.
        /// </summary>
        private ConfigGroup editingGroup = new();

        // Template panel state
        private bool showTemplatePanel = false;
        /// <summary>
        /// Group whose template or user panel is open. Both panels share it, and CancelForms clears
        /// it.
        /// </summary>
        private ConfigGroup? activeGroup;
        /// <summary>
        /// Starts as the group's stored template keys and is changed only by TogglePanelTemplate.
        /// The whole list goes to SetGroupTemplatesAsync, so a stored key for an unpublished
        /// template, which has no checkbox, stays in the list and is written back.
        /// </summary>
        private List<int> panelTemplateKeys = new();

        // User panel state
        private bool showUserPanel = false;
        /// <summary>
        /// Starts as the group's stored user keys, is changed by TogglePanelUser and is sent whole
        /// to SetGroupUsersAsync.
        /// </summary>
        private List<int> panelUserKeys = new();
        /// <summary>
        /// Separate copy of the keys taken when the panel opens; SaveUserPanel compares it with
        /// panelUserKeys to find members to audit.
        /// </summary>
        private List<int> _panelUserKeysBefore = new();

        // Delete confirm
        private bool showDeleteConfirm = false;
        /// <summary>
        /// Set by DeleteGroup and read by ConfirmDelete; the Cancel button leaves it set, and the
        /// next DeleteGroup overwrites it.
        /// </summary>
        private ConfigGroup? deletingGroup;

        /// <summary>
        /// While a save and reload are awaited, this disables the Save buttons of the form and both
        /// panels; the delete button does not use it.
        /// </summary>
        private bool isSaving = false;

        // ---- Rendering ----

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // PageTitle sets the browser tab title to "Groups".
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Groups")));
            builder.CloseComponent();

            // Render-time check alongside the route policy; the early return skips the whole admin
            // container, including any open dialogs.
            if (!AuthState.IsLoggedIn || !AuthState.HasDesignerAccess)
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "login-container");
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "login-box");
                builder.AddMarkupContent(7, "<h2>Access Denied</h2>\n            ");
                builder.OpenElement(8, "button");
                builder.AddAttribute(9, "class", "login-btn");
                // Client-side navigation to the login page, without a full reload.
                builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/login", forceLoad: false)));
                builder.AddContent(11, "Go to Login");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "admin-container");

            // The banner only informs. Every button stays active, and each save handler refuses
            // with an error message while this flag is set.
            if (AuthState.IsDesignerReadOnly)
            {
                builder.AddMarkupContent(14, "<div class=\"admin-readonly-banner\">View only — read-only Designer mode is enabled. Changes cannot be saved.</div>");
            }

            // The header and list always render; dialogs follow so their backdrop markup sits
            // after the list.
            RenderHeader(builder);
            RenderGroupList(builder);

            // Each dialog renders whenever its flag is true. Opening handlers set the flags, and
            // save, cancel or delete clears them.
            if (showForm) RenderGroupForm(builder);
            if (showTemplatePanel) RenderTemplatePanel(builder);
            if (showUserPanel) RenderUserPanel(builder);
            if (showDeleteConfirm) RenderDeleteConfirm(builder);

            builder.CloseElement();
        }

        private void RenderHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "admin-page-header");
            builder.AddMarkupContent(17, "<div><h2>Groups</h2>\n                <p class=\"admin-welcome\">Assign templates and users to groups to control dashboard access</p></div>\n            ");
            builder.OpenElement(18, "div");

            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "class", "admin-btn");
            // Tooltip text is looked up by key in TooltipTextService, which OnInitializedAsync
            // asks to load.
            builder.AddAttribute(21, "data-tooltip", TooltipTextSvc.Get("GRP_AddGroup"));
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNew));
            builder.AddContent(23, "+ Add Group");
            builder.CloseElement();
            builder.AddMarkupContent(24, "\n                ");

            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "class", "admin-btn-secondary");
            builder.AddAttribute(27, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddMarkupContent(29, "← Back");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Shows Loading until initialization ends, then either the empty-state message or one card
        /// per group.
        /// </summary>
        private void RenderGroupList(RenderTreeBuilder builder)
        {
            if (isLoading)
            {
                builder.AddMarkupContent(30, "<p>Loading...</p>");
                return;
            }

            if (groups.Count == 0)
            {
                builder.AddMarkupContent(31, "<div class=\"admin-empty\"><p>No groups configured yet. Click Add Group to get started.</p>\n                <p style=\"font-size:0.85rem; color:#888;\">Groups control which users can see which dashboards. A user sees all dashboards belonging to any group they are in.</p></div>");
                return;
            }

            // foreach gives each iteration its own group variable, so the Edit, Dashboards, Users
            // and Delete lambdas below each act on the row they sit in.
            foreach (var group in groups)
            {
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "style", "margin-bottom:1.25rem; border:1px solid #ddd; border-radius:6px; overflow:hidden;");

                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "style", "background-color:#f5f5f5; padding:0.6rem 1rem; display:flex; justify-content:space-between; align-items:center; border-bottom:1px solid #ddd;");

                builder.OpenElement(36, "div");
                builder.OpenElement(37, "strong");
                builder.AddAttribute(38, "style", "font-size:0.95rem;");
                builder.AddContent(39, group.GroupName);
                builder.CloseElement();
                // A null or empty description adds no span.
                if (!string.IsNullOrEmpty(group.Description))
                {
                    builder.OpenElement(40, "span");
                    builder.AddAttribute(41, "style", "font-size:0.82rem; color:#888; margin-left:0.75rem;");
                    builder.AddContent(42, group.Description);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(43, "\n                        ");

                builder.OpenElement(44, "div");

                builder.OpenElement(45, "button");
                builder.AddAttribute(46, "class", "admin-btn-small");
                builder.AddAttribute(47, "data-tooltip", TooltipTextSvc.Get("GRP_EditGroup"));
                builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditGroup(group)));
                builder.AddContent(49, "Edit");
                builder.CloseElement();
                builder.AddMarkupContent(50, "\n                            ");

                builder.OpenElement(51, "button");
                builder.AddAttribute(52, "class", "admin-btn-small");
                builder.AddAttribute(53, "data-tooltip", TooltipTextSvc.Get("GRP_ManageDashboards"));
                // ManageTemplates awaits the group's keys before setting its flag, so the panel
                // appears only after that fetch completes.
                builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ManageTemplates(group)));
                builder.AddContent(55, "Dashboards");
                builder.CloseElement();
                builder.AddMarkupContent(56, "\n                            ");

                builder.OpenElement(57, "button");
                builder.AddAttribute(58, "class", "admin-btn-small");
                builder.AddAttribute(59, "data-tooltip", TooltipTextSvc.Get("GRP_ManageUsers"));
                builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ManageUsers(group)));
                builder.AddContent(61, "Users");
                builder.CloseElement();
                builder.AddMarkupContent(62, "\n                            ");

                builder.OpenElement(63, "button");
                builder.AddAttribute(64, "class", "admin-btn-small admin-btn-danger");
                builder.AddAttribute(65, "data-tooltip", TooltipTextSvc.Get("GRP_DeleteGroup"));
                builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteGroup(group)));
                builder.AddContent(67, "Delete");
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(68, "\n                    ");

                builder.OpenElement(69, "div");
                builder.AddAttribute(70, "style", "display:flex; padding:0.6rem 1rem; gap:2rem; font-size:0.83rem; color:#555;");

                builder.OpenElement(71, "div");
                builder.AddMarkupContent(72, "<span style=\"font-weight:600; color:#333;\">Dashboards: </span>");
                // TryGetValue covers a group with no built entry, and an empty list shows "None
                // assigned". Names follow allTemplates order, so templates "Sales" and "Ops" print
                // as "Ops, Sales".
                if (groupTemplateNames.TryGetValue(group.GroupKey, out var templateNames) && templateNames.Any())
                    builder.AddContent(73, string.Join(", ", templateNames));
                else
                    builder.AddMarkupContent(74, "<span style=\"color:#aaa;\">None assigned</span>");
                builder.CloseElement();
                builder.AddMarkupContent(75, "\n                        ");

                builder.OpenElement(76, "div");
                builder.AddMarkupContent(77, "<span style=\"font-weight:600; color:#333;\">Users: </span>");
                // User names follow the order in which GetAllUsersAsync returned the users.
                if (groupUserNames.TryGetValue(group.GroupKey, out var userNames) && userNames.Any())
                    builder.AddContent(78, string.Join(", ", userNames));
                else
                    builder.AddMarkupContent(79, "<span style=\"color:#aaa;\">None assigned</span>");
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Modal form shared by Add and Edit; its inputs bind straight to editingGroup.
        /// </summary>
        private void RenderGroupForm(RenderTreeBuilder builder)
        {
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "admin-modal-backdrop");
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "admin-modal");

            builder.OpenElement(84, "h3");
            // A GroupKey of 0 is treated as a group not yet stored, which selects the "Add Group"
            // title.
            builder.AddContent(85, editingGroup.GroupKey == 0 ? "Add Group" : "Edit Group");
            builder.CloseElement();

            if (!string.IsNullOrEmpty(formError))
            {
                builder.OpenElement(86, "div");
                builder.AddAttribute(87, "class", "login-error");
                builder.AddContent(88, formError);
                builder.CloseElement();
            }

            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "login-field");
            builder.AddMarkupContent(91, "<label>Group Name</label>\n                        ");
            builder.OpenElement(92, "input");
            builder.AddAttribute(93, "type", "text");
            builder.AddAttribute(94, "placeholder", "e.g. Project Managers");
            builder.AddAttribute(95, "value", BindConverter.FormatValue(editingGroup.GroupName));
            // The binder writes the input's text into editingGroup on the change event, which
            // fires when the field loses focus or its value is committed. SetUpdatesAttributeName
            // tells the renderer that this handler updates "value", so the browser's value and the
            // component state stay in step.
            builder.AddAttribute(96, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingGroup.GroupName = value, editingGroup.GroupName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(97, "\n                    ");

            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "login-field");
            builder.AddMarkupContent(100, "<label>Description</label>\n                        ");
            builder.OpenElement(101, "input");
            builder.AddAttribute(102, "type", "text");
            builder.AddAttribute(103, "placeholder", "Optional description");
            builder.AddAttribute(104, "value", BindConverter.FormatValue(editingGroup.Description));
            // Same binding for the description; clearing the field stores an empty string.
            builder.AddAttribute(105, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingGroup.Description = value, editingGroup.Description));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(106, "\n                    ");

            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "admin-modal-actions");
            builder.OpenElement(109, "button");
            builder.AddAttribute(110, "class", "admin-btn");
            builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveGroup));
            builder.AddAttribute(112, "disabled", isSaving);
            builder.AddContent(113, isSaving ? "Saving..." : "Save");
            builder.CloseElement();
            builder.AddMarkupContent(114, "\n                        ");
            builder.OpenElement(115, "button");
            builder.AddAttribute(116, "class", "admin-btn-secondary");
            // Cancel throws away editingGroup's edits; the listed group was never modified.
            builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelForms));
            builder.AddContent(118, "Cancel");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Checkbox list of published templates for activeGroup; the Save button replaces the
        /// group's template set with panelTemplateKeys.
        /// </summary>
        private void RenderTemplatePanel(RenderTreeBuilder builder)
        {
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "admin-modal-backdrop");
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "admin-modal");
            builder.AddAttribute(123, "style", "max-width:480px;");

            builder.OpenElement(124, "h3");
            builder.AddMarkupContent(125, "Dashboards — ");
            // The null-conditional renders nothing after the dash if activeGroup is null.
            builder.AddContent(126, activeGroup?.GroupName);
            builder.CloseElement();

            if (!string.IsNullOrEmpty(formError))
            {
                builder.OpenElement(127, "div");
                builder.AddAttribute(128, "class", "login-error");
                builder.AddContent(129, formError);
                builder.CloseElement();
            }

            builder.AddMarkupContent(130, "<p style=\"font-size:0.85rem; color:#666; margin-bottom:1rem;\">Select which dashboards members of this group can see.</p>\n                    ");

            builder.OpenElement(131, "div");
            builder.AddAttribute(132, "style", "border:1px solid #e0e0e0; border-radius:4px; overflow:hidden;");
            foreach (var template in allTemplates)
            {
                builder.OpenElement(133, "div");
                builder.AddAttribute(134, "style", "display:flex; align-items:center; padding:0.6rem 0.9rem; border-bottom:1px solid #f0f0f0; gap:0.75rem;");

                builder.OpenElement(135, "input");
                builder.AddAttribute(136, "type", "checkbox");
                // Checked state is re-read from panelTemplateKeys on every render, so the boxes
                // always mirror the list.
                builder.AddAttribute(137, "checked", panelTemplateKeys.Contains(template.TemplateKey));
                // The checkbox change event carries a bool; a null value is treated as unchecked.
                builder.AddAttribute(138, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => TogglePanelTemplate(template.TemplateKey, (bool)(e.Value ?? false))));
                builder.AddAttribute(139, "style", "width:16px; height:16px; flex-shrink:0;");
                builder.CloseElement();
                builder.AddMarkupContent(140, "\n                                ");

                builder.OpenElement(141, "div");
                builder.OpenElement(142, "div");
                builder.AddAttribute(143, "style", "font-size:0.88rem; font-weight:600; color:#222;");
                builder.AddContent(144, template.Name);
                builder.CloseElement();
                if (!string.IsNullOrEmpty(template.Description))
                {
                    builder.OpenElement(145, "div");
                    builder.AddAttribute(146, "style", "font-size:0.78rem; color:#888;");
                    builder.AddContent(147, template.Description);
                    builder.CloseElement();
                }
                // Only a notice: the public flag does not disable the checkbox, and the template
                // can still be assigned.
                if (template.IsPublic)
                {
                    builder.AddMarkupContent(148, "<div style=\"font-size:0.72rem; color:#26a060; font-weight:600;\">Public — visible to all users regardless of group</div>");
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(149, "\n                    ");

            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "admin-modal-actions");
            builder.OpenElement(152, "button");
            builder.AddAttribute(153, "class", "admin-btn");
            builder.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveTemplatePanel));
            builder.AddAttribute(155, "disabled", isSaving);
            builder.AddContent(156, isSaving ? "Saving..." : "Save");
            builder.CloseElement();
            builder.AddMarkupContent(157, "\n                        ");
            builder.OpenElement(158, "button");
            builder.AddAttribute(159, "class", "admin-btn-secondary");
            builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelForms));
            builder.AddContent(161, "Cancel");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Same layout and flow as the template panel, but for users, with its own save that also
        /// writes audit entries.
        /// </summary>
        private void RenderUserPanel(RenderTreeBuilder builder)
        {
            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "class", "admin-modal-backdrop");
            builder.OpenElement(164, "div");
            builder.AddAttribute(165, "class", "admin-modal");
            builder.AddAttribute(166, "style", "max-width:480px;");

            builder.OpenElement(167, "h3");
            builder.AddMarkupContent(168, "Users — ");
            builder.AddContent(169, activeGroup?.GroupName);
            builder.CloseElement();

            if (!string.IsNullOrEmpty(formError))
            {
                builder.OpenElement(170, "div");
                builder.AddAttribute(171, "class", "login-error");
                builder.AddContent(172, formError);
                builder.CloseElement();
            }

            builder.AddMarkupContent(173, "<p style=\"font-size:0.85rem; color:#666; margin-bottom:1rem;\">Select which users belong to this group.</p>\n                    ");

            builder.OpenElement(174, "div");
            builder.AddAttribute(175, "style", "border:1px solid #e0e0e0; border-radius:4px; overflow:hidden;");
            // Lists every user returned at initialization, whatever their role.
            foreach (var user in allUsers)
            {
                builder.OpenElement(176, "div");
                builder.AddAttribute(177, "style", "display:flex; align-items:center; padding:0.6rem 0.9rem; border-bottom:1px solid #f0f0f0; gap:0.75rem;");

                builder.OpenElement(178, "input");
                builder.AddAttribute(179, "type", "checkbox");
                builder.AddAttribute(180, "checked", panelUserKeys.Contains(user.UserKey));
                builder.AddAttribute(181, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => TogglePanelUser(user.UserKey, (bool)(e.Value ?? false))));
                builder.AddAttribute(182, "style", "width:16px; height:16px; flex-shrink:0;");
                builder.CloseElement();
                builder.AddMarkupContent(183, "\n                                ");

                builder.OpenElement(184, "div");
                builder.OpenElement(185, "div");
                builder.AddAttribute(186, "style", "font-size:0.88rem; font-weight:600; color:#222;");
                builder.AddContent(187, user.Username);
                builder.CloseElement();
                builder.AddMarkupContent(188, "\n                                    ");
                builder.OpenElement(189, "div");
                builder.AddAttribute(190, "style", "font-size:0.72rem; color:#888;");
                // IsAdmin is tested first, so a user flagged both admin and power user shows as
                // "Admin".
                builder.AddContent(191, user.IsAdmin ? "Admin" : user.IsPowerUser ? "Designer" : "User");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(192, "\n                    ");

            builder.OpenElement(193, "div");
            builder.AddAttribute(194, "class", "admin-modal-actions");
            builder.OpenElement(195, "button");
            builder.AddAttribute(196, "class", "admin-btn");
            builder.AddAttribute(197, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveUserPanel));
            builder.AddAttribute(198, "disabled", isSaving);
            builder.AddContent(199, isSaving ? "Saving..." : "Save");
            builder.CloseElement();
            builder.AddMarkupContent(200, "\n                        ");
            builder.OpenElement(201, "button");
            builder.AddAttribute(202, "class", "admin-btn-secondary");
            builder.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelForms));
            builder.AddContent(204, "Cancel");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Confirmation dialog for deletingGroup; its message area shows deleteError rather than
        /// formError.
        /// </summary>
        private void RenderDeleteConfirm(RenderTreeBuilder builder)
        {
            builder.OpenElement(205, "div");
            builder.AddAttribute(206, "class", "admin-modal-backdrop");
            builder.OpenElement(207, "div");
            builder.AddAttribute(208, "class", "admin-modal");
            builder.AddMarkupContent(209, "<h3>Confirm Delete</h3>\n                    ");

            builder.OpenElement(210, "p");
            builder.AddContent(211, "Are you sure you want to delete the group ");
            builder.OpenElement(212, "strong");
            // The null-conditional renders an empty name if deletingGroup is null.
            builder.AddContent(213, deletingGroup?.GroupName);
            builder.CloseElement();
            builder.AddContent(214, "?");
            builder.CloseElement();
            builder.AddMarkupContent(215, "\n                    ");
            builder.AddMarkupContent(216, "<p class=\"admin-warning\">All template and user assignments for this group will be removed.</p>");

            if (!string.IsNullOrEmpty(deleteError))
            {
                builder.OpenElement(217, "div");
                builder.AddAttribute(218, "class", "login-error");
                builder.AddContent(219, deleteError);
                builder.CloseElement();
            }

            builder.OpenElement(220, "div");
            builder.AddAttribute(221, "class", "admin-modal-actions");
            builder.OpenElement(222, "button");
            builder.AddAttribute(223, "class", "admin-btn admin-btn-danger");
            // This button is not bound to isSaving and stays enabled while ConfirmDelete is
            // awaiting.
            builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
            builder.AddContent(225, "Delete");
            builder.CloseElement();
            builder.AddMarkupContent(226, "\n                        ");
            builder.OpenElement(227, "button");
            builder.AddAttribute(228, "class", "admin-btn-secondary");
            // Closes only the confirmation; deletingGroup stays set.
            builder.AddAttribute(229, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showDeleteConfirm = false));
            builder.AddContent(230, "Cancel");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Order matters: LoadGroups resolves names against allTemplates and allUsers, so both must
        /// be filled before it runs. isLoading is cleared last so the list renders only with
        /// complete data.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await TooltipTextSvc.EnsureLoadedAsync();
            var allTmpl = await ConfigService.GetAllTemplatesAsync();
            // Only published templates are kept, ordered by name; this sets both the panel's
            // checkboxes and the order of names in the list.
            allTemplates = allTmpl.Where(t => t.IsPublished).OrderBy(t => t.Name).ToList();
            allUsers = await ConfigService.GetAllUsersAsync();
            await LoadGroups();
            isLoading = false;
        }

        /// <summary>
        /// Makes one call for the groups, then two per group, one for template keys and one for
        /// user keys, so 3 groups cost 7 awaited calls. New dictionaries replace the old ones, so
        /// entries for deleted groups disappear.
        /// </summary>
        private async Task LoadGroups()
        {
            groups = await ConfigService.GetAllGroupsAsync();
            groupTemplateNames = new Dictionary<int, List<string>>();
            groupUserNames = new Dictionary<int, List<string>>();

            foreach (var group in groups)
            {
                var tKeys = await ConfigService.GetGroupTemplateKeysAsync(group.GroupKey);
                // A key that matches no published template, such as an unpublished one, adds no
                // name, so such an assignment shows as "None assigned" when it is the only one.
                groupTemplateNames[group.GroupKey] = allTemplates
                    .Where(t => tKeys.Contains(t.TemplateKey))
                    .Select(t => t.Name).ToList();

                var uKeys = await ConfigService.GetGroupUserKeysAsync(group.GroupKey);
                // Users are resolved the same way against the list loaded at initialization, so
                // users created later do not appear until the page is reloaded.
                groupUserNames[group.GroupKey] = allUsers
                    .Where(u => uKeys.Contains(u.UserKey))
                    .Select(u => u.Username).ToList();
            }
        }

        // ---- Add / Edit ----

        private void AddNew()
        {
            // The fresh ConfigGroup puts the form into Add mode.
            editingGroup = new ConfigGroup();
            formError = "";
            showForm = true;
        }

        private void EditGroup(ConfigGroup group)
        {
            // Copy only the three edited fields, so the form never mutates the instance held in
            // groups.
            editingGroup = new ConfigGroup
            {
                GroupKey = group.GroupKey,
                GroupName = group.GroupName,
                Description = group.Description
            };
            formError = "";
            showForm = true;
        }

        /// <summary>
        /// Both guards leave the form open with an error. A name of only spaces counts as empty, so
        /// "   " is rejected.
        /// </summary>
        private async Task SaveGroup()
        {
            if (AuthState.IsDesignerReadOnly) { formError = "Read-only mode is enabled — changes cannot be saved."; return; }
            if (string.IsNullOrWhiteSpace(editingGroup.GroupName))
            {
                formError = "Please enter a group name.";
                return;
            }

            isSaving = true;
            // One call serves both add and edit; editingGroup's GroupKey goes to the service with
            // the other fields.
            await ConfigService.SaveGroupAsync(editingGroup);
            await LoadGroups();
            isSaving = false;
            showForm = false;
        }

        // ---- Delete ----

        private void DeleteGroup(ConfigGroup group)
        {
            // Only opens the confirmation; nothing is removed until ConfirmDelete.
            deletingGroup = group;
            deleteError = "";
            showDeleteConfirm = true;
        }

        /// <summary>
        /// In read-only mode the dialog stays open with the error. If deletingGroup is null, the
        /// dialog just closes without calling the service.
        /// </summary>
        private async Task ConfirmDelete()
        {
            if (AuthState.IsDesignerReadOnly) { deleteError = "Read-only mode is enabled — changes cannot be saved."; return; }
            if (deletingGroup != null)
            {
                await ConfigService.DeleteGroupAsync(deletingGroup.GroupKey);
                await LoadGroups();
            }
            showDeleteConfirm = false;
        }

        // ---- Template panel ----

        private async Task ManageTemplates(ConfigGroup group)
        {
            activeGroup = group;
            // Keys are fetched fresh each time the panel opens, so toggles from a cancelled
            // session are discarded.
            panelTemplateKeys = await ConfigService.GetGroupTemplateKeysAsync(group.GroupKey);
            formError = "";
            showTemplatePanel = true;
        }

        /// <summary>
        /// Adding checks for the key first, so checking twice stores it once; removing a key that
        /// is not there leaves the list unchanged.
        /// </summary>
        private void TogglePanelTemplate(int templateKey, bool isChecked)
        {
            if (isChecked)
            {
                if (!panelTemplateKeys.Contains(templateKey)) panelTemplateKeys.Add(templateKey);
            }
            else
            {
                panelTemplateKeys.Remove(templateKey);
            }
        }

        /// <summary>
        /// Refuses in read-only mode and does nothing without an active group. Otherwise it writes
        /// the whole key list, reloads the name maps and closes the panel.
        /// </summary>
        private async Task SaveTemplatePanel()
        {
            if (AuthState.IsDesignerReadOnly) { formError = "Read-only mode is enabled — changes cannot be saved."; return; }
            if (activeGroup == null) return;
            isSaving = true;
            await ConfigService.SetGroupTemplatesAsync(activeGroup.GroupKey, panelTemplateKeys);
            await LoadGroups();
            isSaving = false;
            showTemplatePanel = false;
        }

        // ---- User panel ----

        private async Task ManageUsers(ConfigGroup group)
        {
            activeGroup = group;
            panelUserKeys = await ConfigService.GetGroupUserKeysAsync(group.GroupKey);
            // A new list, so the toggles that change panelUserKeys leave this snapshot as it was
            // when the panel opened.
            _panelUserKeysBefore = new List<int>(panelUserKeys);
            formError = "";
            showUserPanel = true;
        }

        /// <summary>
        /// Same idempotent add and remove as TogglePanelTemplate, applied to panelUserKeys.
        /// </summary>
        private void TogglePanelUser(int userKey, bool isChecked)
        {
            if (isChecked)
            {
                if (!panelUserKeys.Contains(userKey)) panelUserKeys.Add(userKey);
            }
            else
            {
                panelUserKeys.Remove(userKey);
            }
        }

        /// <summary>
        /// Saves the full membership list, reloads, then writes audit entries for the difference
        /// between the opening snapshot and the saved list.
        /// </summary>
        private async Task SaveUserPanel()
        {
            if (AuthState.IsDesignerReadOnly) { formError = "Read-only mode is enabled — changes cannot be saved."; return; }
            if (activeGroup == null) return;
            isSaving = true;

            var before = _panelUserKeysBefore;
            // Name captured up front so every audit entry uses the group name shown when the save
            // started.
            string groupName = activeGroup.GroupName;
            await ConfigService.SetGroupUsersAsync(activeGroup.GroupKey, panelUserKeys);
            await LoadGroups();

            // Audit membership changes
            string actor = AuthState.CurrentUser?.Username ?? "unknown";
            // Except works as a set difference. With before [1,2,3] and after [2,3,5], added is
            // [5] and removed is [1]; a user unchecked and then checked again appears in neither.
            var added = panelUserKeys.Except(before).ToList();
            var removed = before.Except(panelUserKeys).ToList();

            foreach (int uk in added)
            {
                // Audit text needs a username, so a key with no match in allUsers is saved but not
                // logged.
                var u = allUsers.FirstOrDefault(x => x.UserKey == uk);
                // Entries are written only after SetGroupUsersAsync and LoadGroups have completed.
                if (u != null) AuditService.Log("GROUP_MEMBER_ADDED", actor, $"Group: {groupName}, User: {u.Username}");
            }
            foreach (int uk in removed)
            {
                var u = allUsers.FirstOrDefault(x => x.UserKey == uk);
                if (u != null) AuditService.Log("GROUP_MEMBER_REMOVED", actor, $"Group: {groupName}, User: {u.Username}");
            }

            isSaving = false;
            showUserPanel = false;
        }

        // ---- Common ----

        private void CancelForms()
        {
            // Closes the form and both panels but not the delete confirmation, which has its own
            // Cancel. The panel key lists are left as they are and replaced the next time a panel
            // opens.
            showForm = false;
            showTemplatePanel = false;
            showUserPanel = false;
            formError = "";
            activeGroup = null;
        }

        /// <summary>
        /// Client-side navigation back to the admin landing page.
        /// </summary>
        private void GoBack() => Navigation.NavigateTo("/admin", forceLoad: false);
    }
}
