/*
 * Renders the admin page for managing users by building the render tree by hand, and handles every
 * action on that page. Users can be listed with licence-seat usage, have their admin, designer,
 * enabled and locked flags toggled inline, be added or renamed in a modal, have a password reset,
 * or be deleted. Each change goes through ConfigService, reloads the whole user list from it, and
 * writes an AuditService entry under the signed-in user's name, or "unknown" when there is none.
 * The show* flags decide which modal is drawn on the next render. The target fields editingUser,
 * deletingUser and resetPasswordUser carry the user each modal acts on. While the licence is valid
 * and not expired, enabling or adding a user is refused once the enabled count has reached
 * LicenceService.UserCap.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;


namespace VisualNavigator.Components.Pages.Admin;

/// <summary>
/// Access is checked twice: the AdminOnly policy guards the route, and BuildRenderTree also draws
/// an Access Denied box unless AuthState reports a logged-in admin.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/admin/users")]
public class Users : ComponentBase
{
    // Form state
    private bool showForm = false;
    /// <summary>
    /// BuildRenderTree reads each show* flag on every render, so an event handler opens or closes a
    /// modal just by setting its flag before it returns.
    /// </summary>
    private bool showDeleteConfirm = false;
    /// <summary>
    /// isDeletingUser, isSaving and isResetting are true while the matching async call runs. The
    /// dialog's action button is rendered disabled with a progress label during that time, so a
    /// second click cannot start the same call again.
    /// </summary>
    private bool isDeletingUser = false;
    private bool isSaving = false;
    /// <summary>
    /// Starts true so that the first render, before OnInitializedAsync has filled users, shows
    /// "Loading..." rather than the "No users found." text that an empty list would otherwise
    /// produce.
    /// </summary>
    private bool isLoading = true;
    private bool showResetPassword = false;
    private bool isResetting = false;
    /// <summary>
    /// Like the other error strings, an empty value means no error box is drawn, because
    /// AddErrorBox returns without output for empty text.
    /// </summary>
    private string deleteError = "";
    /// <summary>
    /// Holds the key of the one row whose group list is shown, or null when none is. Expanding
    /// another row replaces it, so at most one detail row exists at a time.
    /// </summary>
    private int? expandedUserKey = null;
    private List<string> expandedUserGroups = new();
    /// <summary>
    /// Set by ToggleExpand while group names are being fetched. The expanded row shows a loading
    /// message instead of the empty-groups text while it is true.
    /// </summary>
    private bool groupsLoading = false;
    private List<ConfigUser> users = new();
    /// <summary>
    /// Never null. A UserKey of 0 marks it as a new user, and both RenderUserForm and SaveUser
    /// branch on that.
    /// </summary>
    private ConfigUser editingUser = new();
    /// <summary>
    /// Set by DeleteUser and read by the confirm dialog and ConfirmDelete. It is not cleared on
    /// success or on cancel; DeleteUser overwrites it before the dialog opens again.
    /// </summary>
    private ConfigUser? deletingUser;
    /// <summary>
    /// The reset modal is drawn only when this is non-null and showResetPassword is set.
    /// CancelResetPassword and a finished ConfirmResetPassword clear both.
    /// </summary>
    private ConfigUser? resetPasswordUser;
    private string formError = "";
    /// <summary>
    /// Shown above the table. It is set by failed inline toggles and by a refused enable, cleared
    /// by AddNew and by a successful enable toggle, and kept by the other toggles.
    /// </summary>
    private string tableError = "";
    /// <summary>
    /// Used only by the add-user form. AddNew and CancelForm reset both fields to empty.
    /// </summary>
    private string newPassword = "";
    private string confirmPassword = "";
    /// <summary>
    /// Kept separate from newPassword and confirmPassword so the reset dialog and the add form
    /// never share typed input.
    /// </summary>
    private string resetPassword = "";
    private string resetConfirmPassword = "";
    private string resetFormError = "";

    [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ConfigService ConfigService { get; set; } = default!;
    [Inject] private AuthService AuthService { get; set; } = default!;
    [Inject] private AuditService AuditService { get; set; } = default!;
    [Inject] private LicenceService LicenceService { get; set; } = default!;
    [Inject] private TooltipTextService TooltipTextSvc { get; set; } = default!;

    /// <summary>
    /// Placeholder text only; the rule that is actually enforced is PasswordPolicy.IsValid in
    /// SaveUser and ConfirmResetPassword.
    /// </summary>
    private const string PasswordHint = "Min 8 chars: upper, lower, number, symbol";

    /// <summary>
    /// Sequence numbers are fixed per call site so Blazor's diff can match frames between renders.
    /// Each conditional block is wrapped in its own region, which lets the helper methods restart
    /// their numbering at 0 without colliding with this method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Users")));
        builder.CloseComponent();

        // Returning here skips the whole admin container, so a non-admin sees only the page title
        // and the denial box.
        if (!AuthState.IsLoggedIn || !AuthState.IsAdmin)
        {
            builder.AddMarkupContent(3, "<div class=\"login-container\"><div class=\"login-box\"><h2>Access Denied</h2>\n<p>You do not have permission to view this page.</p></div></div>");
            return;
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "admin-container");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "admin-page-header");
        builder.AddMarkupContent(8, "<div><h2>Users</h2>\n<p class=\"admin-welcome\">Manage user access and roles for Visual Dashboard</p></div>\n");
        builder.OpenElement(9, "div");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "admin-btn");
        // Tooltip texts come from TooltipTextSvc, which OnInitializedAsync loads before the user
        // list.
        builder.AddAttribute(12, "data-tooltip", TooltipTextSvc.Get("Users_AddUser"));
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNew));
        builder.AddContent(14, "+ Add User");
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "admin-btn-secondary");
        builder.AddAttribute(18, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddMarkupContent(20, "← Back");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Loading takes precedence over the empty check. Once loaded, an empty list shows a
        // message instead of a table with only headers.
        if (isLoading)
        {
            builder.AddMarkupContent(21, "<p>Loading...</p>");
        }
        else if (users.Count == 0)
        {
            builder.AddMarkupContent(22, "<p class=\"admin-empty\">No users found.</p>");
        }
        else
        {
            builder.OpenRegion(23);
            RenderUsersTable(builder);
            builder.CloseRegion();
        }

        // The modals are drawn after the table inside the same container. Each is gated only by
        // its own flag.
        if (showForm)
        {
            builder.OpenRegion(24);
            RenderUserForm(builder);
            builder.CloseRegion();
        }

        if (showDeleteConfirm)
        {
            builder.OpenRegion(25);
            RenderDeleteConfirm(builder);
            builder.CloseRegion();
        }

        // Both conditions are needed because RenderResetPassword takes the target as a non-null
        // argument.
        if (showResetPassword && resetPasswordUser != null)
        {
            builder.OpenRegion(26);
            RenderResetPassword(builder, resetPasswordUser);
            builder.CloseRegion();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Draws the seat-usage line, the header row and one region per user.
    /// </summary>
    private void RenderUsersTable(RenderTreeBuilder builder)
    {
        // Counts enabled users in the locally loaded list. The cap checks in
        // WouldExceedUserCapAsync ask ConfigService for a fresh count instead.
        var enabledCount = users.Count(u => u.IsEnabled);
        // With an invalid licence userCap becomes 0 and capClass is always form-success. With a
        // valid cap of 5, five enabled users give the error style and four give the success style.
        var userCap = LicenceService.IsValid ? LicenceService.UserCap : 0;
        var capClass = LicenceService.IsValid && enabledCount >= userCap ? "login-error" : "form-success";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "admin-table");

        if (!string.IsNullOrEmpty(tableError))
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "login-error");
            builder.AddAttribute(4, "style", "margin-bottom:0.75rem;");
            builder.AddContent(5, tableError);
            builder.CloseElement();
        }

        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", capClass);
        builder.AddAttribute(8, "style", "margin-bottom:0.75rem; font-size:0.85rem;");
        // Only three states produce text: no licence loaded, expired, or valid. A loaded licence
        // that is neither expired nor valid leaves the paragraph empty.
        if (!LicenceService.IsLoaded)
            builder.AddContent(9, "No licence loaded — upload a licence file in Admin → Licence.");
        else if (LicenceService.IsExpired)
            builder.AddContent(10, $"Licence expired — {enabledCount} enabled user(s). Renew to restore access.");
        else if (LicenceService.IsValid)
            builder.AddContent(11, $"{enabledCount} of {userCap} licensed user(s) enabled.");
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n");

        builder.OpenElement(13, "table");
        builder.OpenElement(14, "thead");
        builder.OpenElement(15, "tr");
        builder.AddMarkupContent(16, "<th></th>\n<th>Username</th>\n");
        // The trailing space in each label separates the text from the info icon. The order must
        // match the AddCheckboxCell calls in RenderUserRow, or the headers would sit over the
        // wrong checkboxes.
        foreach (var (label, infoKey) in new[]
                 {
                     ("Admin ", "USR_InfoAdmin"),
                     ("Designer ", "USR_InfoDesigner"),
                     ("Enabled ", "USR_InfoEnabled"),
                     ("Locked ", "USR_InfoLocked")
                 })
        {
            builder.OpenElement(17, "th");
            builder.AddContent(18, label);
            builder.AddContent(19, InfoIcon(infoKey));
            builder.CloseElement();
            builder.AddMarkupContent(20, "\n");
        }
        builder.AddMarkupContent(21, "<th>Added</th>\n<th>Actions</th>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n");

        builder.OpenElement(23, "tbody");
        // Each row gets its own region, so RenderUserRow's sequence numbers restart at 0 for every
        // user while repeating the same sequence 24 per iteration.
        foreach (var user in users)
        {
            builder.OpenRegion(24);
            RenderUserRow(builder, user);
            builder.CloseRegion();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws one user's main row and, when that user is expanded, a second row listing their group
    /// names.
    /// </summary>
    private void RenderUserRow(RenderTreeBuilder builder, ConfigUser user)
    {
        var isExpanded = expandedUserKey == user.UserKey;
        // A temporary lock counts only when the account is not permanently locked and LockoutUntil
        // is still in the future. For example, LockoutUntil at 14:05 UTC seen at 14:00 UTC counts
        // as locked, and the tooltip shows 14:05 converted to local time.
        var isTempLocked = !user.IsLocked && user.LockoutUntil.HasValue && user.LockoutUntil.Value > DateTime.UtcNow;
        var isLocked = user.IsLocked || isTempLocked;
        var rowClass = isLocked ? "user-row user-row-locked" : "user-row";
        var lockTitle = user.IsLocked
            ? "Permanently locked — click to unlock"
            : isTempLocked
                ? $"Temporarily locked until {user.LockoutUntil!.Value.ToLocalTime():HH:mm} — click to unlock"
                : "User is not locked";

        builder.OpenElement(0, "tr");
        builder.AddAttribute(1, "class", rowClass);

        builder.OpenElement(2, "td");
        builder.AddAttribute(3, "class", "user-expand-cell");
        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "class", "user-expand-btn");
        builder.AddAttribute(6, "title", isExpanded ? "Hide groups" : "Show groups");
        // Each lambda captures this row's user object, so the click handlers act on the exact
        // instance currently in the users list.
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleExpand(user)));
        builder.AddContent(8, isExpanded ? "▾" : "▸");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n");

        builder.OpenElement(10, "td");
        builder.AddContent(11, user.Username);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n");

        // The region sequences 13 to 16 keep the four checkbox cells distinct even though
        // AddCheckboxCell numbers its content from 0 each time.
        AddCheckboxCell(builder, 13, user.IsAdmin, null, value => ToggleAdmin(user, value));
        AddCheckboxCell(builder, 14, user.IsPowerUser, null, value => TogglePowerUser(user, value));
        AddCheckboxCell(builder, 15, user.IsEnabled,
            user.IsEnabled ? "User is enabled — uncheck to disable" : "User is disabled — check to enable",
            value => ToggleEnabled(user, value));
        // The Locked box shows the combined permanent-or-temporary state. Unchecking it calls
        // ToggleLocked with false, which clears both; checking it leaves the model untouched.
        AddCheckboxCell(builder, 16, isLocked, lockTitle, value => ToggleLocked(user, value));

        builder.OpenElement(17, "td");
        // Shown as two-digit day, abbreviated month name and four-digit year, using the current
        // culture's month names.
        builder.AddContent(18, user.CreatedDate.ToString("dd MMM yyyy"));
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n");

        builder.OpenElement(20, "td");
        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "class", "admin-btn-small");
        builder.AddAttribute(23, "data-tooltip", TooltipTextSvc.Get("USR_EditUser"));
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditUser(user)));
        builder.AddContent(25, "Edit Username");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n");
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "class", "admin-btn-small");
        builder.AddAttribute(29, "data-tooltip", TooltipTextSvc.Get("USR_ResetPassword"));
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResetPassword(user)));
        builder.AddContent(31, "Reset Password");
        builder.CloseElement();
        // Admins cannot delete their own account.
        if (AuthState.CurrentUser?.UserKey != user.UserKey)
        {
            // When CurrentUser is null the null-conditional gives null, which differs from every
            // key, so the Delete button then appears on every row.
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "class", "admin-btn-small admin-btn-danger");
            builder.AddAttribute(34, "data-tooltip", TooltipTextSvc.Get("USR_DeleteUser"));
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteUser(user)));
            builder.AddContent(36, "Delete");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Collapsed rows stop here. An expanded row adds a detail row directly beneath it.
        if (!isExpanded) return;

        builder.OpenElement(37, "tr");
        builder.AddAttribute(38, "class", "user-groups-row");
        builder.AddMarkupContent(39, "<td></td>\n");
        builder.OpenElement(40, "td");
        // The table has eight columns: expand, username, four flags, added and actions. The
        // leading empty cell fills the first, and colspan 7 covers the remaining seven.
        builder.AddAttribute(41, "colspan", "7");
        // While groupsLoading is true, the empty groups list is not mistaken for a user with no
        // groups.
        if (groupsLoading)
        {
            builder.AddMarkupContent(42, "<span class=\"user-groups-loading\">Loading groups...</span>");
        }
        else if (expandedUserGroups.Count == 0)
        {
            builder.AddMarkupContent(43, "<span class=\"user-groups-empty\">Not a member of any groups.</span>");
        }
        else
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "user-groups-pills");
            foreach (var group in expandedUserGroups)
            {
                builder.OpenElement(46, "span");
                builder.AddAttribute(47, "class", "user-group-pill");
                builder.AddContent(48, group);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps one flag checkbox in a table cell. The change handler passes the new checked state to
    /// onChange, which is one of the Toggle* methods.
    /// </summary>
    private void AddCheckboxCell(RenderTreeBuilder builder, int sequence, bool isChecked, string? title, Func<bool, Task> onChange)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        builder.OpenElement(1, "input");
        builder.AddAttribute(2, "type", "checkbox");
        builder.AddAttribute(3, "checked", isChecked);
        builder.AddAttribute(4, "title", title);
        // For a checkbox, Blazor delivers ChangeEventArgs.Value as a bool, which is what the cast
        // expects.
        builder.AddAttribute(5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => onChange((bool)e.Value!)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n");
        builder.CloseRegion();
    }

    /// <summary>
    /// The same modal serves add and rename. Password and role fields appear only for a new user,
    /// so editing an existing user changes only the username; roles are changed from the table.
    /// </summary>
    private void RenderUserForm(RenderTreeBuilder builder)
    {
        var isNewUser = editingUser.UserKey == 0;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "admin-modal-backdrop");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "admin-modal");

        builder.OpenElement(4, "h3");
        builder.AddContent(5, isNewUser ? "Add User" : "Edit Username");
        builder.CloseElement();

        AddErrorBox(builder, 6, formError);

        // The setter writes straight into editingUser, which is a copy for existing users, so the
        // table row does not change until SaveUser reloads the list.
        AddInputField(builder, 7, "Username", "text", "e.g. jsmith",
            editingUser.Username, value => editingUser.Username = value!);

        if (isNewUser)
        {
            AddInputField(builder, 8, "Temporary Password", "password", PasswordHint,
                newPassword, value => newPassword = value!);
            AddInputField(builder, 9, "Confirm Password", "password", "Repeat password",
                confirmPassword, value => confirmPassword = value!);
            AddCheckboxField(builder, 10, "isAdmin", "Admin",
                editingUser.IsAdmin, value => editingUser.IsAdmin = value);
            AddCheckboxField(builder, 11, "isPowerUser", "Designer",
                editingUser.IsPowerUser, value => editingUser.IsPowerUser = value);
        }

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "admin-modal-actions");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "admin-btn");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveUser));
        // Disables Save while SaveUser is awaiting the service, so the form cannot be submitted
        // twice.
        builder.AddAttribute(17, "disabled", isSaving);
        builder.AddContent(18, isSaving ? "Saving..." : "Save");
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "admin-btn-secondary");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelForm));
        builder.AddContent(23, "Cancel");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows the name held in deletingUser and any deleteError from a failed ConfirmDelete. The
    /// dialog stays open after a failure so the message can be read.
    /// </summary>
    private void RenderDeleteConfirm(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "admin-modal-backdrop");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "admin-modal");
        builder.AddMarkupContent(4, "<h3>Confirm Delete</h3>\n");

        builder.OpenElement(5, "p");
        builder.AddContent(6, "Are you sure you want to remove ");
        builder.OpenElement(7, "strong");
        builder.AddContent(8, deletingUser?.Username);
        builder.CloseElement();
        builder.AddContent(9, "?");
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n<p class=\"admin-warning\">They will lose access to Visual Dashboard immediately.</p>");

        AddErrorBox(builder, 11, deleteError);

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "admin-modal-actions");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "admin-btn admin-btn-danger");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
        builder.AddAttribute(17, "disabled", isDeletingUser);
        builder.AddContent(18, isDeletingUser ? "Deleting..." : "Delete");
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "admin-btn-secondary");
        // Cancel only hides the dialog. deletingUser keeps its value until DeleteUser sets a new
        // one.
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showDeleteConfirm = false));
        builder.AddContent(23, "Cancel");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Receives the target explicitly, so the heading uses a non-null user even though the field
    /// itself is nullable.
    /// </summary>
    private void RenderResetPassword(RenderTreeBuilder builder, ConfigUser target)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "admin-modal-backdrop");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "admin-modal");

        builder.OpenElement(4, "h3");
        builder.AddMarkupContent(5, "Reset Password — ");
        builder.AddContent(6, target.Username);
        builder.CloseElement();

        AddErrorBox(builder, 7, resetFormError);

        AddInputField(builder, 8, "New Temporary Password", "password", PasswordHint,
            resetPassword, value => resetPassword = value!);
        builder.AddMarkupContent(9, "\n");
        AddInputField(builder, 10, "Confirm Password", "password", "Repeat password",
            resetConfirmPassword, value => resetConfirmPassword = value!);
        // The dialog only states this; ConfirmResetPassword is what sets MustChangePassword on the
        // stored user.
        builder.AddMarkupContent(11, "\n<p class=\"admin-warning\" style=\"margin-top: 0.75rem;\">\nThe user will be required to change their password on next login.\n</p>\n");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "admin-modal-actions");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "admin-btn");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmResetPassword));
        builder.AddAttribute(17, "disabled", isResetting);
        builder.AddContent(18, isResetting ? "Saving..." : "Set Password");
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "admin-btn-secondary");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelResetPassword));
        builder.AddContent(23, "Cancel");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Returns before opening the region, so an empty error adds no frames at all. Being static, it
    /// uses only its arguments.
    /// </summary>
    private static void AddErrorBox(RenderTreeBuilder builder, int sequence, string error)
    {
        if (string.IsNullOrEmpty(error)) return;
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "login-error");
        builder.AddContent(2, error);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Builds a labelled input with two-way binding. onchange calls setter with the new text, and
    /// SetUpdatesAttributeName tells the renderer that the browser updates "value" itself, so later
    /// diffs treat the DOM value correctly.
    /// </summary>
    private void AddInputField(RenderTreeBuilder builder, int sequence, string label, string type,
        string placeholder, string? value, Action<string?> setter)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "login-field");
        // The label is written as raw markup; every caller passes a fixed string literal here.
        builder.AddMarkupContent(2, $"<label>{label}</label>\n");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", type);
        builder.AddAttribute(5, "placeholder", placeholder);
        builder.AddAttribute(6, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Checkbox counterpart of AddInputField, bound through "checked". The id links the label's for
    /// attribute, so clicking the label toggles the box.
    /// </summary>
    private void AddCheckboxField(RenderTreeBuilder builder, int sequence, string id, string label,
        bool value, Action<bool> setter)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "login-field checkbox-field");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "checkbox");
        builder.AddAttribute(4, "id", id);
        builder.AddAttribute(5, "checked", BindConverter.FormatValue(value));
        builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n");
        builder.AddMarkupContent(8, $"<label for=\"{id}\">{label}</label>");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns a fragment that looks up its text when it renders. A missing or empty tooltip text
    /// renders nothing, leaving the header with just its label.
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
    /// Tooltip texts are loaded first so the first full render already has them. Clearing isLoading
    /// afterwards switches the page from the loading message to the table or the empty message.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await TooltipTextSvc.EnsureLoadedAsync();
        users = await ConfigService.GetAllUsersAsync();
        isLoading = false;
    }

    /// <summary>
    /// Clicking the open row collapses it. Clicking any other row moves the expansion there and
    /// fetches that user's group names.
    /// </summary>
    private async Task ToggleExpand(ConfigUser user)
    {
        if (expandedUserKey == user.UserKey)
        {
            expandedUserKey = null;
            expandedUserGroups = new();
            return;
        }

        expandedUserKey = user.UserKey;
        expandedUserGroups = new();
        groupsLoading = true;
        // Forces a render before the await, so the new detail row shows "Loading groups..."
        // instead of the previous user's groups while the fetch runs.
        StateHasChanged();

        expandedUserGroups = await ConfigService.GetGroupNamesForUserAsync(user.UserKey);
        // The event callback re-renders once this method completes, which replaces the loading
        // text with the fetched names.
        groupsLoading = false;
    }

    /// <summary>
    /// A fresh object with UserKey left at 0 makes the form and SaveUser treat this as an add.
    /// CreatedDate uses local time.
    /// </summary>
    private void AddNew()
    {
        editingUser = new ConfigUser { CreatedDate = DateTime.Now };
        newPassword = "";
        confirmPassword = "";
        formError = "";
        tableError = "";
        showForm = true;
    }

    /// <summary>
    /// Every field is copied into a new object, so typing in the modal never touches the row
    /// instance, and SaveUserAsync receives the stored values of the fields the form does not show.
    /// Cancel simply discards the copy.
    /// </summary>
    private void EditUser(ConfigUser user)
    {
        editingUser = new ConfigUser
        {
            UserKey = user.UserKey,
            Username = user.Username,
            IsAdmin = user.IsAdmin,
            IsPowerUser = user.IsPowerUser,
            CreatedDate = user.CreatedDate,
            PasswordHash = user.PasswordHash,
            IsEnabled = user.IsEnabled,
            IsLocked = user.IsLocked,
            LoginAttempts = user.LoginAttempts,
            MustChangePassword = user.MustChangePassword,
            LastPasswordChanged = user.LastPasswordChanged,
            LockoutUntil = user.LockoutUntil
        };
        formError = "";
        showForm = true;
    }

    // Toggled directly from the table — bypasses the Edit form modal for
    // fast access. Reverts the checkbox if save fails.
    private async Task ToggleAdmin(ConfigUser user, bool value)
    {
        // The user is the instance in the users list, so the checkbox state is reflected at once.
        // On success the reload replaces it with fresh objects; on failure only this field is put
        // back.
        var previous = user.IsAdmin;
        user.IsAdmin = value;
        try
        {
            await ConfigService.SaveUserAsync(user);
            users = await ConfigService.GetAllUsersAsync();
            var currentUsername = AuthState.CurrentUser?.Username ?? "unknown";
            AuditService.Log("USER_ROLE_CHANGED", currentUsername,
                $"User: {user.Username}, IsAdmin: {value}");
        }
        catch
        {
            user.IsAdmin = previous;
            tableError = $"Failed to update admin role for {user.Username}.";
        }
    }

    /// <summary>
    /// Drives the Designer column. It follows the same save, reload, audit and rollback sequence as
    /// ToggleAdmin and logs under the same USER_ROLE_CHANGED event.
    /// </summary>
    private async Task TogglePowerUser(ConfigUser user, bool value)
    {
        var previous = user.IsPowerUser;
        user.IsPowerUser = value;
        try
        {
            await ConfigService.SaveUserAsync(user);
            users = await ConfigService.GetAllUsersAsync();
            var currentUsername = AuthState.CurrentUser?.Username ?? "unknown";
            AuditService.Log("USER_ROLE_CHANGED", currentUsername,
                $"User: {user.Username}, IsPowerUser: {value}");
        }
        catch
        {
            user.IsPowerUser = previous;
            tableError = $"Failed to update power user role for {user.Username}.";
        }
    }

    // Locked here is a single checkbox: checked means the user is locked
    // (either permanently, or by an active failed-attempts lockout timer).
    // Unchecking always fully clears both. Locking is never done from here.
    private async Task ToggleLocked(ConfigUser user, bool value)
    {
        // The previous values are kept so a failed save restores all three fields together. The
        // failed-attempt count is reset along with the lock so an unlocked user does not start
        // near the threshold.
        if (!value)
        {
            var prevLocked   = user.IsLocked;
            var prevAttempts = user.LoginAttempts;
            var prevUntil    = user.LockoutUntil;
            user.IsLocked      = false;
            user.LoginAttempts = 0;
            user.LockoutUntil  = null;
            try
            {
                await ConfigService.SaveUserAsync(user);
                users = await ConfigService.GetAllUsersAsync();
                var currentUsername = AuthState.CurrentUser?.Username ?? "unknown";
                AuditService.Log("USER_UNLOCKED", currentUsername, $"User: {user.Username}");
            }
            catch
            {
                user.IsLocked      = prevLocked;
                user.LoginAttempts = prevAttempts;
                user.LockoutUntil  = prevUntil;
                tableError = $"Failed to unlock {user.Username}.";
            }
        }
    }

    // True when the enabled-user count (not counting the given user) has
    // already reached the licence cap. An invalid or expired licence never
    // blocks here.
    private async Task<bool> WouldExceedUserCapAsync(int? excludingUserKey)
    {
        // For example, with a cap of 10 and ten enabled users other than the excluded one, current
        // is 10, so this returns true and the caller refuses.
        if (!LicenceService.IsValid || LicenceService.IsExpired) return false;
        var current = await ConfigService.GetEnabledUserCountAsync(excludingUserKey);
        return current >= LicenceService.UserCap;
    }

    /// <summary>
    /// A refused enable returns before the model is changed, so user.IsEnabled keeps its old value
    /// and only tableError is set.
    /// </summary>
    private async Task ToggleEnabled(ConfigUser user, bool value)
    {
        // Only re-enabling (false → true) can put us over the cap; disabling
        // always frees up a seat.
        if (value && await WouldExceedUserCapAsync(user.UserKey))
        {
            tableError = "Cannot enable "
                + user.Username
                + " — the licensed limit of "
                + LicenceService.UserCap
                + " enabled user(s) has been reached. Disable another user first or contact Example Vendor to increase your"
                + " licence.";
            return;
        }

        var previous = user.IsEnabled;
        user.IsEnabled = value;
        try
        {
            await ConfigService.SaveUserAsync(user);
            users = await ConfigService.GetAllUsersAsync();
            // Clearing tableError here removes an earlier cap refusal or failure message once a
            // toggle succeeds.
            tableError = "";
            var currentUsername = AuthState.CurrentUser?.Username ?? "unknown";
            AuditService.Log("USER_ROLE_CHANGED", currentUsername,
                $"User: {user.Username}, IsEnabled: {value}");
        }
        catch
        {
            user.IsEnabled = previous;
            tableError = $"Failed to update enabled status for {user.Username}.";
        }
    }

    private void DeleteUser(ConfigUser user)
    {
        deletingUser = user;
        deleteError = "";
        showDeleteConfirm = true;
    }

    /// <summary>
    /// DeleteUserAsync returns null on success or a message to show. On a message the dialog stays
    /// open with the text; on success the action is logged, the list reloaded and the dialog
    /// closed.
    /// </summary>
    private async Task ConfirmDelete()
    {
        if (deletingUser == null) return;
        isDeletingUser = true;
        deleteError = "";

        var error = await ConfigService.DeleteUserAsync(deletingUser.UserKey);
        if (error != null)
        {
            deleteError = error;
            isDeletingUser = false;
            return;
        }

        var currentUsername = AuthState.CurrentUser?.Username ?? "unknown";
        AuditService.Log("USER_DELETED", currentUsername, $"User: {deletingUser.Username}");

        users = await ConfigService.GetAllUsersAsync();
        isDeletingUser = false;
        showDeleteConfirm = false;
    }

    /// <summary>
    /// Validates the form, hashes a new user's password, saves, reloads the list and closes the
    /// modal. It logs a creation, or a rename only when the name actually changed.
    /// </summary>
    private async Task SaveUser()
    {
        if (string.IsNullOrWhiteSpace(editingUser.Username))
        {
            formError = "Please enter a Windows username.";
            return;
        }

        // The checks run in this order: duplicate name, then licence cap, then password rules.
        // This way a password is never validated for a user who cannot be added.
        // Check username doesn't already exist for another user, whether added or renamed
        var existing = await ConfigService.GetUserAsync(editingUser.Username);
        // A match with the same UserKey is the user being edited, so saving an unchanged or
        // case-identical name is allowed. For a new user (key 0) any match is a clash.
        if (existing != null && existing.UserKey != editingUser.UserKey)
        {
            formError = "That username already exists.";
            return;
        }

        if (editingUser.UserKey == 0)
        {
            // Check the licence cap — adding a new, enabled user could take
            // the total past the licensed limit.
            if (await WouldExceedUserCapAsync(null))
            {
                formError = $"Cannot add a new user — the licensed limit of {LicenceService.UserCap} enabled user(s) has been reached. Disable another user first or contact Example Vendor to increase your licence.";
                return;
            }

            if (string.IsNullOrWhiteSpace(newPassword))
            {
                formError = "Please enter a temporary password.";
                return;
            }

            if (!PasswordPolicy.IsValid(newPassword))
            {
                formError = "Password must be at least 8 characters and include an uppercase letter, a lowercase letter, a number, and a symbol.";
                return;
            }

            if (newPassword != confirmPassword)
            {
                formError = "Passwords do not match.";
                return;
            }

            // The hash is computed and MustChangePassword set before the save, so the first stored
            // version of the user already carries both.
            editingUser.PasswordHash = AuthService.HashPassword(editingUser, newPassword);
            editingUser.MustChangePassword = true;
        }

        var isNew = editingUser.UserKey == 0;
        // Capture the stored name before saving, since the list is reloaded
        // afterwards; a difference means the user was renamed.
        var previousName = isNew ? null : users.FirstOrDefault(u => u.UserKey == editingUser.UserKey)?.Username;
        isSaving = true; formError = "";
        // The new object still has UserKey 0 when it is passed in. isNew was taken before this
        // call, so the audit branch does not depend on what the save does to the key.
        await ConfigService.SaveUserAsync(editingUser);
        users = await ConfigService.GetAllUsersAsync();
        isSaving = false; showForm = false;

        var currentUsername = AuthState.CurrentUser?.Username ?? "unknown";
        if (isNew)
            AuditService.Log("USER_CREATED", currentUsername, $"User: {editingUser.Username}");
        else if (previousName != null && previousName != editingUser.Username)
            AuditService.Log("USER_RENAMED", currentUsername, $"Username changed: {previousName} → {editingUser.Username}");
    }

    /// <summary>
    /// editingUser is left as it is; AddNew or EditUser replaces it before the form opens again.
    /// </summary>
    private void CancelForm()
    {
        showForm = false;
        formError = "";
        newPassword = "";
        confirmPassword = "";
    }

    /// <summary>
    /// Stores the row's instance as the target and clears any earlier input and error before
    /// opening the dialog.
    /// </summary>
    private void ResetPassword(ConfigUser user)
    {
        resetPasswordUser = user;
        resetPassword = "";
        resetConfirmPassword = "";
        resetFormError = "";
        showResetPassword = true;
    }

    /// <summary>
    /// Checks for empty input, then PasswordPolicy, then a match, all before any service call.
    /// Example: matching entries that fail the policy report the policy message, never the
    /// mismatch.
    /// </summary>
    private async Task ConfirmResetPassword()
    {
        if (string.IsNullOrWhiteSpace(resetPassword))
        {
            resetFormError = "Please enter a temporary password.";
            return;
        }

        if (!PasswordPolicy.IsValid(resetPassword))
        {
            resetFormError = "Password must be at least 8 characters and include an uppercase letter, a lowercase letter, a number, and a symbol.";
            return;
        }

        if (resetPassword != resetConfirmPassword)
        {
            resetFormError = "Passwords do not match.";
            return;
        }

        isResetting = true;
        resetFormError = "";

        // Reloads the user by key rather than using the row instance. If nothing is found, no
        // password is changed and nothing is logged, but the dialog still closes.
        var user = await ConfigService.GetUserByKeyAsync(resetPasswordUser!.UserKey);
        if (user != null)
        {
            // These fields are set on the freshly loaded copy before it is passed to
            // ChangePasswordAsync together with the new password.
            user.MustChangePassword = true;
            user.LockoutUntil = null;
            user.LoginAttempts = 0;

            await AuthService.ChangePasswordAsync(user, resetPassword);

            var currentUsername = AuthState.CurrentUser?.Username ?? "unknown";
            AuditService.Log("PASSWORD_RESET", currentUsername,
                $"Target: {user.Username}");
        }

        // Reloading replaces the row objects, so the table reflects the cleared lockout and
        // attempt count.
        users = await ConfigService.GetAllUsersAsync();
        isResetting = false;
        showResetPassword = false;
        resetPasswordUser = null;
    }

    /// <summary>
    /// Clears the target and both password fields, so reopening the dialog for any user starts
    /// empty.
    /// </summary>
    private void CancelResetPassword()
    {
        showResetPassword = false;
        resetPasswordUser = null;
        resetPassword = "";
        resetConfirmPassword = "";
        resetFormError = "";
    }

    /// <summary>
    /// forceLoad false keeps navigation inside the running app instead of making the browser fetch
    /// the admin page anew.
    /// </summary>
    private void GoBack() => Navigation.NavigateTo("/admin", forceLoad: false);
}
