/*
 * Renders an admin page, built by hand with RenderTreeBuilder rather than markup, that lists
 * users' tile notes and lets an admin delete them one at a time or in bulk. OnInitializedAsync
 * loads tooltip text, all templates, the levels of each template and then the notes. Rendering
 * reads those lists together with the checkbox selection set and two dialog flags. A single delete
 * first stores the target note and opens a confirm dialog, and ConfirmDelete does the work. A bulk
 * delete uses the keys gathered by the checkboxes, and ConfirmBulkDelete deletes them. Either path
 * then reloads the full note list and clears the selection.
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
/// Access is checked twice: once by this policy and again by the AuthState test at the start of
/// BuildRenderTree.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/admin/notes")]
public class TileNotes : ComponentBase
{
    /// <summary>
    /// The injected services are assigned by the framework before OnInitializedAsync runs, so null!
    /// only silences the nullable warning for the constructor.
    /// </summary>
    [Inject] private AppAuthStateProvider AuthState { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ConfigService ConfigService { get; set; } = null!;
    [Inject] private TooltipTextService TooltipTextSvc { get; set; } = null!;

    /// <summary>
    /// Starts true so the first render, which can happen before the awaited loads finish, shows
    /// "Loading..." instead of the empty-state message.
    /// </summary>
    private bool isLoading = true;
    private List<ConfigTileNote> notes = new();
    private List<ConfigDashboardTemplate> templates = new();
    /// <summary>
    /// Levels from every template, flattened into one list, so GetLevelName can look a level up by
    /// key alone.
    /// </summary>
    private List<ConfigTemplateLevel> allLevels = new();

    /// <summary>
    /// NoteKey values of the checked rows. Both delete paths clear it after reloading, so it should
    /// only hold keys from the current notes list.
    /// </summary>
    private readonly HashSet<int> selectedKeys = new();
    private bool showDeleteConfirm = false;
    private bool showBulkDeleteConfirm = false;
    /// <summary>
    /// The note the single-delete dialog acts on, or null when no single delete is pending.
    /// </summary>
    private ConfigTileNote? deletingNote;

    /// <summary>
    /// Compares counts only, so it depends on selectedKeys holding only current keys. For example,
    /// 3 notes with 3 keys selected gives true. An empty list gives false, so the header box is
    /// never checked when there are no rows.
    /// </summary>
    private bool AllSelected => notes.Count > 0 && selectedKeys.Count == notes.Count;

    // ── Rendering ─────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The integer arguments are sequence numbers that Blazor uses to diff renders. Each call
        // site keeps its own fixed constant. The repeated numbers in RenderNoteRow's loop are fine
        // because they come from the same call sites.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Tile Notes")));
        builder.CloseComponent();

        // Returns before the admin container is opened, so a user who is not an admin sees only
        // the title and the denial box.
        if (!AuthState.IsLoggedIn || !AuthState.IsAdmin)
        {
            RenderAccessDenied(builder);
            return;
        }

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "admin-container");

        RenderHeader(builder);

        // The toolbar and table only appear once loading has finished and at least one note
        // exists.
        if (isLoading)
        {
            builder.AddMarkupContent(23, "<p>Loading...</p>");
        }
        else if (notes.Count == 0)
        {
            builder.AddMarkupContent(24, "<div class=\"admin-empty\"><p>No active notes found.</p></div>");
        }
        else
        {
            RenderToolbar(builder);
            RenderTable(builder);
        }

        // The dialogs are rendered after the table, inside the container. Each has its own flag,
        // so either can show regardless of the other.
        if (showDeleteConfirm)
            RenderDeleteDialog(builder);

        if (showBulkDeleteConfirm)
            RenderBulkDeleteDialog(builder);

        builder.CloseElement();
    }

    private void RenderAccessDenied(RenderTreeBuilder builder)
    {
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "login-container");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "login-box");
        builder.AddMarkupContent(7, "<h2>Access Denied</h2>\n");
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "login-btn");
        // The click handler is an EventCallback bound to this component, so the component
        // re-renders after the handler runs.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/login")));
        builder.AddContent(11, "Go to Login");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "admin-page-header");
        builder.AddMarkupContent(16, "<div><h2>Tile Notes</h2>\n<p class=\"admin-welcome\">View and manage notes left by users on dashboard tiles</p></div>\n");
        builder.OpenElement(17, "div");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "admin-btn-secondary");
        builder.AddAttribute(20, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddMarkupContent(22, "← Back");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "style", "display:flex; align-items:center; justify-content:space-between; gap:1rem; margin-bottom:1rem;");

        builder.OpenElement(27, "p");
        builder.AddAttribute(28, "style", "font-size:0.85rem; color:#888; margin:0;");
        // Counts every loaded note, including expired ones that have not been removed yet.
        builder.AddContent(29, notes.Count);
        builder.AddMarkupContent(30, " note(s) — expired notes are purged automatically every 24 hours.");
        builder.CloseElement();

        // The bulk-delete button is only emitted while at least one row is checked, and its label
        // shows the current count.
        if (selectedKeys.Count > 0)
        {
            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "class", "admin-btn admin-btn-danger");
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestBulkDelete));
            builder.AddContent(34, "Delete Selected (");
            builder.AddContent(35, selectedKeys.Count);
            builder.AddContent(36, ")");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(37, "\n");
    }

    private void RenderTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "admin-table");
        builder.OpenElement(40, "table");

        builder.OpenElement(41, "thead");
        builder.OpenElement(42, "tr");
        builder.OpenElement(43, "th");
        builder.AddAttribute(44, "style", "width:32px;");
        builder.OpenElement(45, "input");
        builder.AddAttribute(46, "type", "checkbox");
        // The header box reflects AllSelected. A change event is handled by ToggleSelectAll, which
        // reads the new checked value.
        builder.AddAttribute(47, "checked", AllSelected);
        builder.AddAttribute(48, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleSelectAll));
        builder.AddAttribute(49, "title", "Select all");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n");
        builder.AddMarkupContent(51, "<th>User</th>\n");
        builder.AddMarkupContent(52, "<th>Template</th>\n");
        builder.AddMarkupContent(53, "<th>Level</th>\n");
        builder.AddMarkupContent(54, "<th>Record</th>\n");
        builder.AddMarkupContent(55, "<th>Note</th>\n");
        builder.AddMarkupContent(56, "<th>Created</th>\n");
        builder.AddMarkupContent(57, "<th>Expires</th>\n");
        builder.AddMarkupContent(58, "<th>Actions</th>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n");

        builder.OpenElement(60, "tbody");
        // Rows appear in the order GetAllNotesAsync returns them; no sorting is done here.
        foreach (var note in notes)
            RenderNoteRow(builder, note);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderNoteRow(RenderTreeBuilder builder, ConfigTileNote note)
    {
        // A note is expired when ExpiryDate is at or before now, so a note expiring at exactly
        // this instant counts as expired. The comparison is made against UTC.
        var now = DateTime.UtcNow;
        bool isExpired = note.ExpiryDate <= now;
        bool isSelected = selectedKeys.Contains(note.NoteKey);
        string rowStyle = (isExpired ? "opacity:0.5;" : "")
                        + (isSelected ? "background-color:var(--clr-accent-faint);" : "");

        // Red for expired notes, orange for notes expiring within 7 days, green otherwise.
        // Example: with now on the 10th, an expiry on the 15th gives orange and one on the 20th
        // gives green.
        string expiryColour;
        if (isExpired)
            expiryColour = "#c0392b";
        else
            expiryColour = note.ExpiryDate < DateTime.UtcNow.AddDays(7) ? "#e67e22" : "#27ae60";

        builder.OpenElement(61, "tr");
        builder.AddAttribute(62, "style", rowStyle);

        builder.OpenElement(63, "td");
        builder.OpenElement(64, "input");
        builder.AddAttribute(65, "type", "checkbox");
        builder.AddAttribute(66, "checked", isSelected);
        // The lambda captures this row's note, so each checkbox toggles only its own key.
        builder.AddAttribute(67, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleSelect(note.NoteKey)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(68, "\n");

        builder.OpenElement(69, "td");
        builder.AddContent(70, note.Username);
        builder.CloseElement();
        builder.AddMarkupContent(71, "\n");

        builder.OpenElement(72, "td");
        builder.AddContent(73, GetTemplateName(note.TemplateKey));
        builder.CloseElement();
        builder.AddMarkupContent(74, "\n");

        builder.OpenElement(75, "td");
        builder.AddContent(76, GetLevelName(note.LevelKey));
        builder.CloseElement();
        builder.AddMarkupContent(77, "\n");

        builder.OpenElement(78, "td");
        builder.AddAttribute(79, "style", "font-family:monospace; font-size:0.82rem;");
        builder.AddContent(80, note.RecordKey);
        builder.CloseElement();
        builder.AddMarkupContent(81, "\n");

        builder.OpenElement(82, "td");
        builder.AddAttribute(83, "style", "max-width:300px; word-break:break-word;");
        builder.AddContent(84, note.NoteText);
        builder.CloseElement();
        builder.AddMarkupContent(85, "\n");

        builder.OpenElement(86, "td");
        builder.AddAttribute(87, "style", "white-space:nowrap;");
        // Converted with ToLocalTime to the local time of the running process, then formatted as
        // day, abbreviated month and year.
        builder.AddContent(88, note.CreatedDate.ToLocalTime().ToString("dd MMM yyyy"));
        builder.CloseElement();
        builder.AddMarkupContent(89, "\n");

        builder.OpenElement(90, "td");
        builder.AddAttribute(91, "style", "white-space:nowrap; color:" + expiryColour + ";");
        builder.AddContent(92, note.ExpiryDate.ToLocalTime().ToString("dd MMM yyyy"));
        builder.CloseElement();
        builder.AddMarkupContent(93, "\n");

        builder.OpenElement(94, "td");
        builder.OpenElement(95, "button");
        builder.AddAttribute(96, "class", "admin-btn-small admin-btn-danger");
        builder.AddAttribute(97, "data-tooltip", TooltipTextSvc.Get("TN_DeleteNote"));
        // Only opens the confirm dialog; nothing is deleted until ConfirmDelete runs.
        builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteNote(note)));
        builder.AddContent(99, "Delete");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderDeleteDialog(RenderTreeBuilder builder)
    {
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "admin-modal-backdrop");
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "admin-modal");
        builder.AddMarkupContent(104, "<h3>Confirm Delete</h3>\n");

        builder.OpenElement(105, "p");
        builder.AddContent(106, "Are you sure you want to delete this note by ");
        builder.OpenElement(107, "strong");
        // Null-conditional, because the dialog reads deletingNote directly and it may be null.
        builder.AddContent(108, deletingNote?.Username);
        builder.CloseElement();
        builder.AddContent(109, "?");
        builder.CloseElement();
        builder.AddMarkupContent(110, "\n");

        builder.OpenElement(111, "p");
        builder.AddAttribute(112, "style", "font-size:0.85rem; color:#888; font-style:italic;");
        builder.AddContent(113, deletingNote?.NoteText);
        builder.CloseElement();
        builder.AddMarkupContent(114, "\n");

        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "class", "admin-modal-actions");
        builder.OpenElement(117, "button");
        builder.AddAttribute(118, "class", "admin-btn admin-btn-danger");
        builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
        builder.AddContent(120, "Delete");
        builder.CloseElement();
        builder.AddMarkupContent(121, "\n");
        builder.OpenElement(122, "button");
        builder.AddAttribute(123, "class", "admin-btn-secondary");
        // Cancel only hides the dialog. deletingNote stays set until the next DeleteNote replaces
        // it or ConfirmDelete clears it.
        builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showDeleteConfirm = false));
        builder.AddContent(125, "Cancel");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderBulkDeleteDialog(RenderTreeBuilder builder)
    {
        builder.OpenElement(126, "div");
        builder.AddAttribute(127, "class", "admin-modal-backdrop");
        builder.OpenElement(128, "div");
        builder.AddAttribute(129, "class", "admin-modal");
        builder.AddMarkupContent(130, "<h3>Confirm Delete</h3>\n");

        builder.OpenElement(131, "p");
        builder.AddContent(132, "Delete ");
        builder.OpenElement(133, "strong");
        // Shows the size of the selection at render time, which is the set that ConfirmBulkDelete
        // will send.
        builder.AddContent(134, selectedKeys.Count);
        builder.CloseElement();
        builder.AddContent(135, " selected note(s)? This cannot be undone.");
        builder.CloseElement();
        builder.AddMarkupContent(136, "\n");

        builder.OpenElement(137, "div");
        builder.AddAttribute(138, "class", "admin-modal-actions");
        builder.OpenElement(139, "button");
        builder.AddAttribute(140, "class", "admin-btn admin-btn-danger");
        builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmBulkDelete));
        builder.AddContent(142, "Delete ");
        builder.AddContent(143, selectedKeys.Count);
        builder.CloseElement();
        builder.AddMarkupContent(144, "\n");
        builder.OpenElement(145, "button");
        builder.AddAttribute(146, "class", "admin-btn-secondary");
        builder.AddAttribute(147, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showBulkDeleteConfirm = false));
        builder.AddContent(148, "Cancel");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Tooltip text is loaded first so the TooltipTextSvc.Get calls made during rendering have
        // data. The loads run one after another: templates, then one level request per template,
        // then notes.
        await TooltipTextSvc.EnsureLoadedAsync();
        templates = await ConfigService.GetAllTemplatesAsync();

        foreach (var template in templates)
        {
            var levels = await ConfigService.GetTemplateLevelsAsync(template.TemplateKey);
            allLevels.AddRange(levels);
        }

        notes = await ConfigService.GetAllNotesAsync();
        // Cleared only after every load has finished, so the table never renders with template or
        // level names still missing.
        isLoading = false;
    }

    /// <summary>
    /// Linear lookups over the loaded lists. A key that matches nothing shows "Unknown" instead of
    /// throwing.
    /// </summary>
    private string GetTemplateName(int templateKey) =>
        templates.FirstOrDefault(t => t.TemplateKey == templateKey)?.Name ?? "Unknown";

    private string GetLevelName(int levelKey) =>
        allLevels.FirstOrDefault(l => l.LevelKey == levelKey)?.DisplayName ?? "Unknown";

    // ── Single delete ─────────────────────────────────────────────────────────

    private void DeleteNote(ConfigTileNote note)
    {
        deletingNote = note;
        showDeleteConfirm = true;
    }

    private async Task ConfirmDelete()
    {
        // If no note is pending, the dialog is just closed and nothing is deleted.
        if (deletingNote != null)
        {
            await ConfigService.DeleteTileNoteAsync(deletingNote.NoteKey);
            // Reloads the whole list instead of removing the row locally. The selection is cleared
            // because it may hold the deleted key.
            notes = await ConfigService.GetAllNotesAsync();
            selectedKeys.Clear();
        }
        showDeleteConfirm = false;
        deletingNote = null;
    }

    // ── Checkbox selection ────────────────────────────────────────────────────

    private void ToggleSelect(int noteKey)
    {
        // HashSet.Add returns false when the key is already present, so a second click removes it.
        // Together this gives a toggle.
        if (!selectedKeys.Add(noteKey))
            selectedKeys.Remove(noteKey);
    }

    /// <summary>
    /// Always clears first. Only a boxed true re-selects every note, so unchecking the header
    /// leaves nothing selected.
    /// </summary>
    private void ToggleSelectAll(ChangeEventArgs e)
    {
        selectedKeys.Clear();
        if (e.Value is true)
            foreach (var note in notes)
                selectedKeys.Add(note.NoteKey);
    }

    // ── Bulk delete ───────────────────────────────────────────────────────────

    private void RequestBulkDelete()
    {
        // Guards against opening the dialog with an empty selection, even though the button is
        // hidden in that case.
        if (selectedKeys.Count > 0)
            showBulkDeleteConfirm = true;
    }

    private async Task ConfirmBulkDelete()
    {
        // ToList gives the service a separate list of the keys. The order that follows is delete,
        // reload, clear the selection, then close the dialog.
        await ConfigService.DeleteTileNotesAsync(selectedKeys.ToList());
        notes = await ConfigService.GetAllNotesAsync();
        selectedKeys.Clear();
        showBulkDeleteConfirm = false;
    }

    /// <summary>
    /// Returns to the admin landing route.
    /// </summary>
    private void GoBack() => Navigation.NavigateTo("/admin");
}
