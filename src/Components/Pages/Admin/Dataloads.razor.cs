/*
 * Backs the admin page that lists data-load datasets and lets a user with the "DesignerAccess"
 * policy edit, delete, browse revisions of, download a template for, or generate a template from
 * each dataset. The dataset list is loaded once on initialisation and reloaded after each change.
 * Most actions take two steps: a first method stores the target dataset or revision in a field and
 * raises a show flag for a dialog, then a Confirm method checks read-only mode, acts on the stored
 * target and clears the staging fields. The revision history panel shares the revisions and
 * revisionUsernames fields, and historyDatasetKey records which dataset they belong to.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using VisualNavigator.ConfigModels;
using VisualNavigator.Auth;
using VisualNavigator.Services;
using Microsoft.JSInterop;

namespace VisualNavigator.Components.Pages.Admin{
    [Authorize(Policy = "DesignerAccess")]
    [Route("/admin/dataloads")]
    public partial class Dataloads{
        [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private ConfigService ConfigService { get; set; } = default!;
        [Inject] private DataLoadService DataLoadService { get; set; } = default!;
        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private AuditService AuditService { get; set; } = default!;
        [Inject] private ErrorLogService ErrorLog { get; set; } = default!;
        [Inject] private TooltipTextService TooltipTextSvc { get; set; } = default!;

        /// <summary>
        /// Starts true so the markup can show a loading state until OnInitializedAsync has fetched
        /// the datasets.
        /// </summary>
        private bool isLoading = true;
        private List<ConfigDataLoadDataset> datasets = new();
        private List<string> existingTemplateNames = new();
        private List<ConfigDataLoadRevision> revisions = new();
        /// <summary>
        /// Maps each revision key to its uploader's username, filled by one lookup per revision.
        /// </summary>
        private Dictionary<int, string> revisionUsernames = new();
        private bool isDeleting;
        private bool showDeleteConfirm;
        private List<string> affectedTemplateNames = new();
        private bool showGenerateConfirm;
        private bool isGenerating;
        private string generateError = string.Empty;
        private string deleteError = string.Empty;
        /// <summary>
        /// Null when no history panel is open; otherwise the key of the dataset whose revisions are
        /// shown, which ToggleHistory compares against to open or close the panel.
        /// </summary>
        private int? historyDatasetKey;
        private bool historyLoading;
        private bool showDeleteRevisionConfirm;
        private bool isDeletingRevision;
        private ConfigDataLoadRevision? deletingRevision;
        private ConfigDataLoadDataset? deletingRevisionDataset;
        private string deleteRevisionError = string.Empty;
        private ConfigDataLoadDataset? deletingDataset;
        private ConfigDataLoadDataset? generatingDataset;
        private bool showEditModal;
        private bool isSavingEdit;
        private ConfigDataLoadDataset? editingDataset;
        private string editName = string.Empty;
        private string? editDescription;
        private string editError = string.Empty;

        /// <summary>
        /// Tooltip texts are loaded before the datasets, and isLoading is cleared only after both
        /// awaits complete.
        /// </summary>
        protected override async Task OnInitializedAsync(){
            await TooltipTextSvc.EnsureLoadedAsync();
            datasets = await ConfigService.GetAllDatasetsAsync();
            isLoading = false;
        }

        private void NewDataset() =>
            Navigation.NavigateTo("/admin/dataloads/new");

        private void GoBack() =>
            Navigation.NavigateTo("/admin");

        private void GoToUpload(ConfigDataLoadDataset ds) =>
            Navigation.NavigateTo($"/admin/dataloads/{ds.DatasetKey}/upload");

        private void GoToReview(ConfigDataLoadDataset ds) =>
            Navigation.NavigateTo($"/admin/dataloads/{ds.DatasetKey}/review");
        

        private void GoToStructure(ConfigDataLoadDataset ds) =>
            Navigation.NavigateTo($"/admin/dataloads/{ds.DatasetKey}/structure");

        /// <summary>
        /// Builds the workbook bytes, records the download, and reloads the list so it reflects the
        /// recorded download. The bytes then go to the JavaScript download function as a base64
        /// string with the xlsx MIME type. A dataset code "SALES" gives the file name
        /// "SALES_Template.xlsx".
        /// </summary>
        private async Task DownloadTemplate(ConfigDataLoadDataset ds){
            byte[] bytes = await DataLoadService.GenerateTemplateAsync(ds.DatasetCode, ds.Name);
            await ConfigService.RecordTemplateDownloadAsync(ds.DatasetKey);
            datasets = await ConfigService.GetAllDatasetsAsync();
            string base64 = Convert.ToBase64String(bytes);
            string fileName = ds.DatasetCode + "_Template.xlsx";
            await JS.InvokeVoidAsync("triggerFileDownload", base64,
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
        }

        /// <summary>
        /// Copies the name and description into separate edit fields, so typing in the modal leaves
        /// the dataset object unchanged until ConfirmEdit saves and reloads the list.
        /// </summary>
        private void EditDataset(ConfigDataLoadDataset ds){
            editingDataset = ds;
            editName = ds.Name;
            editDescription = ds.Description;
            editError = string.Empty;
            showEditModal = true;
        }
        /// <summary>
        /// The read-only check runs before any other check. A name that is empty or only whitespace
        /// is rejected. The saved name is trimmed, and a blank description is stored as null, so "
        /// Sales  " becomes "Sales" and "   " becomes null. The audit actor falls back to "unknown"
        /// when there is no current user.
        /// </summary>
        private async Task ConfirmEdit(){
            if (AuthState.IsDesignerReadOnly){ editError = "Read-only mode is enabled — changes cannot be saved."; return; }
            if (editingDataset is null) return;
            if (string.IsNullOrWhiteSpace(editName)) { editError = "Dataset Name is required."; return; }
            isSavingEdit = true;
            editError = string.Empty;
            string validatedName = editName.Trim();
            string? validatedDescription = string.IsNullOrWhiteSpace(editDescription) ? null : editDescription.Trim();
            await ConfigService.UpdateDatasetNameDescriptionAsync(editingDataset.DatasetKey, validatedName, validatedDescription);
            string editActor = AuthState.CurrentUser?.Username ?? "unknown";
            AuditService.Log("DATASET_MODIFIED", editActor, editingDataset.DatasetCode + ": name/description updated");
            datasets = await ConfigService.GetAllDatasetsAsync();
            isSavingEdit = false;
            showEditModal = false;
            editingDataset = null;
        }

        /// <summary>
        /// Clicking the dataset whose history is already open closes the panel instead of reloading
        /// it.
        /// </summary>
        private async Task ToggleHistory(ConfigDataLoadDataset ds){
            if (historyDatasetKey == ds.DatasetKey) { CloseHistory(); return; }
            historyDatasetKey = ds.DatasetKey;
            historyLoading = true;
            // The lists are emptied before the await so rows from a previously opened dataset are
            // not shown while the new ones load.
            revisions = new();
            revisionUsernames = new();
            revisions = await ConfigService.GetRevisionsForDatasetAsync(ds.DatasetKey);
            // Usernames are fetched one awaited call at a time. The ContainsKey check skips a
            // revision key that has already been resolved.
            foreach (ConfigDataLoadRevision rev in revisions){
                if (!revisionUsernames.ContainsKey(rev.RevisionKey)){
                    revisionUsernames[rev.RevisionKey] = await ConfigService.GetUsernameForKeyAsync(rev.UploadedByUserKey);
                }
            }
            historyLoading = false;
        }

        /// <summary>
        /// Resets the open key and both history collections together so the panel's state stays
        /// consistent.
        /// </summary>
        private void CloseHistory(){
            historyDatasetKey = null;
            revisions = new();
            revisionUsernames = new();
        }

        /// <summary>
        /// Only stages the revision and its dataset for the confirmation dialog; nothing is deleted
        /// here.
        /// </summary>
        private void DeleteRevision(ConfigDataLoadDataset ds, ConfigDataLoadRevision rev){
            deletingRevision = rev;
            deletingRevisionDataset = ds;
            deleteRevisionError = string.Empty;
            showDeleteRevisionConfirm = true;
        }

        /// <summary>
        /// The audit entry is written before the delete call. After the delete, the revisions and
        /// their usernames are reloaded in full for the same dataset, so the open panel shows the
        /// remaining revisions.
        /// </summary>
        private async Task ConfirmDeleteRevision(){
            if (AuthState.IsDesignerReadOnly){ deleteRevisionError = "Read-only mode is enabled — changes cannot be saved."; return; }
            if (deletingRevision is null || deletingRevisionDataset is null) return;
            isDeletingRevision = true;
            string revActor = AuthState.CurrentUser?.Username ?? "unknown";
            AuditService.Log("DATASET_REVISION_DELETED", revActor, $"{deletingRevisionDataset.DatasetCode} revision {deletingRevision.RevisionNumber}");
            await DataLoadService.DeleteRevisionDataAsync(deletingRevisionDataset.DatasetKey, deletingRevision.RevisionKey);
            revisions = await ConfigService.GetRevisionsForDatasetAsync(deletingRevisionDataset.DatasetKey);
            revisionUsernames = new();
            foreach (ConfigDataLoadRevision rev in revisions){
                revisionUsernames[rev.RevisionKey] = await ConfigService.GetUsernameForKeyAsync(rev.UploadedByUserKey);
            }
            isDeletingRevision = false;
            showDeleteRevisionConfirm = false;
            deletingRevision = null;
            deletingRevisionDataset = null;
        }

        /// <summary>
        /// Re-reads the dataset by key. When it has a data source, collects the names of templates
        /// that use that source so the confirmation dialog can list them. Without a data source the
        /// list stays empty.
        /// </summary>
        private async Task DeleteDataset(ConfigDataLoadDataset ds){
            deletingDataset = ds;
            affectedTemplateNames = new();
            deleteError = string.Empty;
            ConfigDataLoadDataset? fullDataset = await ConfigService.GetDatasetAsync(ds.DatasetKey);
            if (fullDataset?.DataSourceKey != null){
                List<string> templateNames = await ConfigService.GetTemplateNamesUsingDataSourceAsync(fullDataset.DataSourceKey.Value);
                affectedTemplateNames = templateNames;
            }
            showDeleteConfirm = true;
        }

        /// <summary>
        /// The service returns null on success or an error message. A message keeps the dialog open
        /// and shows that message. The early return still runs the finally block, so isDeleting is
        /// cleared on every path out of the try.
        /// </summary>
        private async Task ConfirmDelete(){
            if (AuthState.IsDesignerReadOnly){ deleteError = "Read-only mode is enabled — changes cannot be saved."; return; }
            if (deletingDataset is null) return;
            isDeleting = true;
            deleteError = string.Empty;
            try{
                string? error = await DataLoadService.DeleteDatasetAndTablesAsync(deletingDataset.DatasetKey);
                if (error is not null){
                    deleteError = error;
                    return;
                }

                string deleteActor = AuthState.CurrentUser?.Username ?? "unknown";
                AuditService.Log("DATASET_DELETED", deleteActor, deletingDataset.Name + " (" + deletingDataset.DatasetCode + ")");

                datasets = await ConfigService.GetAllDatasetsAsync();
                // Closes the history panel if it belongs to the dataset just removed.
                if (historyDatasetKey == deletingDataset.DatasetKey)
                    CloseHistory();
                showDeleteConfirm = false;
                deletingDataset = null;
                affectedTemplateNames = new();
            }catch (Exception ex){
                ErrorLog.Log("Dataloads", ex, username: AuthState.CurrentUser?.Username);
                deleteError = "Delete failed: " + ex.Message;
            }finally{
                isDeleting = false;
            }
        }

        /// <summary>
        /// Stages the dataset and lists the templates already built on its data source, which
        /// ConfirmGenerateTemplate will delete before generating.
        /// </summary>
        private async Task GenerateTemplate(ConfigDataLoadDataset ds){
            generatingDataset = ds;
            generateError = string.Empty;
            existingTemplateNames = new();
            if (ds.DataSourceKey.HasValue){
                List<string> names = await ConfigService.GetTemplateNamesUsingDataSourceAsync(ds.DataSourceKey.Value);
                existingTemplateNames = names;
            }
            showGenerateConfirm = true;
        }

        /// <summary>
        /// The current user is fetched asynchronously. A missing user gives userKey 0 and actor
        /// "unknown".
        /// </summary>
        private async Task ConfirmGenerateTemplate(){
            if (AuthState.IsDesignerReadOnly){ generateError = "Read-only mode is enabled — changes cannot be saved."; return; }
            if (generatingDataset is null) return;
            isGenerating = true;
            generateError = string.Empty;
            try {
                ConfigUser? currentUser = await AuthState.GetCurrentUserAsync();
                int userKey = currentUser?.UserKey ?? 0;
                string actor = currentUser?.Username ?? "unknown";
                // Existing templates on the same data source are deleted one at a time before
                // generation. The first failure stops the loop and shows its message, and
                // templates deleted before it stay deleted.
                if (generatingDataset.DataSourceKey.HasValue) {
                    List<int> existingKeys = await ConfigService.GetTemplateKeysUsingDataSourceAsync(generatingDataset.DataSourceKey.Value);
                    foreach (int existingKey in existingKeys) {
                        // This local shadows the deleteError field, so a failure here appears only
                        // in the generate dialog.
                        string? deleteError = await ConfigService.DeleteTemplateAsync(existingKey);
                        if (deleteError is not null) { generateError = deleteError; isGenerating = false; return; }
                        AuditService.Log("TEMPLATE_DELETED", actor, "Replaced by regeneration from dataset " + generatingDataset.DatasetCode);
                    }
                }
                // On success isGenerating is not reset; the page navigates to the levels page of
                // the new template.
                int templateKey = await DataLoadService.GenerateTemplateFromDatasetAsync(generatingDataset.DatasetKey, userKey);
                AuditService.Log("TEMPLATE_GENERATED", actor, "Generated from dataset " + generatingDataset.DatasetCode);
                Navigation.NavigateTo($"/admin/templates/{templateKey}/levels");
            }
            catch (Exception ex) {
                ErrorLog.Log("Dataloads", ex, username: AuthState.CurrentUser?.Username);
                generateError = "Generation failed: " + ex.Message;
                isGenerating = false;
            }
        }

        /// <summary>
        /// Known status codes get spaced labels. Any other code is returned unchanged, so
        /// "Archived" stays "Archived".
        /// </summary>
        private static string StatusLabel(string status) => status switch {
            "TemplateIssued"   => "Template Issued",
            "PendingReview"    => "Pending Review",
            "Active"           => "Active",
            "Failed"           => "Failed",
            _                  => status
        };

        /// <summary>
        /// A null date renders as a dash. Otherwise it shows a two-digit day, the abbreviated month
        /// name and a four-digit year, using the current culture.
        /// </summary>
        private static string FormatDate(DateTime? dt) =>
            dt.HasValue ? dt.Value.ToString("dd MMM yyyy") : "—";

        /// <summary>
        /// Same day-month-year pattern followed by the 24-hour time.
        /// </summary>
        private static string FormatDateTime(DateTime dt) =>
            dt.ToString("dd MMM yyyy HH:mm");
    }
}
