/*
 * Lets an admin or power user compare one numeric measure across the most recent revisions of a
 * captured snapshot or of a workbook's upload history, one row per record, and label each record
 * Improving, Stagnant or Reducing. Choosing a source calls ResetDataSelections, then loads its
 * columns, display names and revisions and picks default record, measure and description columns.
 * Run builds the ordered revision list, fetches the matrix and hands it to BuildRenderRows, which
 * derives deltas and a least-squares direction for each row. Filtering, sorting and paging are
 * computed properties that re-read renderRows and the filter fields on every access, and
 * ExportExcel writes the same sorted rows to a spreadsheet.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages.Reports;

[Microsoft.AspNetCore.Authorization.Authorize]
[Route("/reports/matrices")]
public partial class DataMatrices : ComponentBase
{
    /// <summary>
    /// One table row built from a matrix row; Deltas holds one fewer entry than Values, with
    /// Deltas[i] being Values[i+1] minus Values[i], or null when either side is null.
    /// </summary>
    private class RenderRow
    {
        public string Record = string.Empty;
        public string? Label;
        public string Status = "Stagnant";
        public List<decimal?> Deltas = new();
        public List<decimal?> Values = new();
        /// <summary>
        /// First non-null value in Values, which is not the first snapshot's value when that one is
        /// missing.
        /// </summary>
        public decimal? InitialValue;
    }

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
    [Inject] private DynamicDataService DynamicDataService { get; set; } = default!;
    [Inject] private ConfigService ConfigService { get; set; } = default!;

    private bool isLoading = true;
    private bool isLoadingCols;
    private bool isRunning;
    private string runError = string.Empty;

    /// <summary>
    /// Gates loading of sources: when false the snapshot and workbook lists stay empty.
    /// </summary>
    private bool currentUserIsAdmin;
    private int currentUserKey;

    /// <summary>
    /// Either "snapshot" or "workbook"; IsWorkbookMode tests only for "workbook", so any other
    /// value behaves as snapshot mode.
    /// </summary>
    private string selectedSourceType = "snapshot";

    private List<ConfigSnapshotDefinition> snapshots = new();
    private string selectedSnapshotCode = string.Empty;
    private List<ConfigSnapshotRevision> revisions = new();

    private List<ConfigDataLoadDataset> workbookDatasets = new();
    private List<ConfigDataLoadSheet> workbookSheets = new();
    private int selectedSheetKey;
    private string selectedPhysicalTable = string.Empty;
    private List<ConfigDataLoadRevision> datasetRevisions = new();

    /// <summary>
    /// In snapshot mode these are the table's columns minus the rollup helper columns; in workbook
    /// mode they are all of the sheet's columns.
    /// </summary>
    private List<ConfigDataLoadColumn> ownLevelColumns = new();
    private List<ConfigDataLoadColumn> numericColumns = new();
    private Dictionary<string, string> fieldDisplayNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Pairs of a rollup label column and its level's display name, filled only in snapshot mode.
    /// </summary>
    private List<(string Column, string Label)> scopeLevels = new();

    private string selectedScopeColumn = string.Empty;
    private List<string> scopeValues = new();
    private string selectedScopeValue = string.Empty;
    private string selectedRecordColumn = string.Empty;
    private string descriptionColumn = string.Empty;
    private string selectedMeasureColumn = string.Empty;
    /// <summary>
    /// How many of the newest revisions Run keeps; zero or less means all of them.
    /// </summary>
    private int selectedSnapshotLimit = 6;

    /// <summary>
    /// Limit, in the measure's own units, on the fitted change across a row's points; at or below
    /// it Classify returns Stagnant.
    /// </summary>
    private double stagnantTolerance = 5;

    private DynamicDataService.MatrixResult? result;
    private List<RenderRow> renderRows = new();
    /// <summary>
    /// Largest absolute delta over all rendered rows, used by DeltaStyle to scale heat shading.
    /// </summary>
    private decimal maxAbsDelta;

    private int pageSize = 50;
    private static readonly int[] pageSizeOptions = { 25, 50, 100, 250 };
    private int currentPage = 1;

    private string sortColumn = string.Empty;
    private bool sortAscending = true;

    /// <summary>
    /// "heat" or "sparkline"; in sparkline mode ColumnCount counts two columns in place of one per
    /// snapshot.
    /// </summary>
    private string displayStyle = "heat";
    /// <summary>
    /// "trend" or "value"; switches Delta_ sorting and the exported value cells between deltas and
    /// raw values.
    /// </summary>
    private string valueDisplayMode = "trend";
    private string searchText = string.Empty;
    /// <summary>
    /// Starts with all three statuses; ToggleDirectionFilter never lets it become empty.
    /// </summary>
    private readonly HashSet<string> selectedDirections =
        new(StringComparer.Ordinal) { "Improving", "Stagnant", "Reducing" };

    private bool IsWorkbookMode => selectedSourceType == "workbook";

    private void ToggleValueDisplayMode()
    {
        valueDisplayMode = valueDisplayMode == "trend" ? "value" : "trend";
    }

    private void OnSearchChanged(ChangeEventArgs e)
    {
        searchText = e.Value?.ToString() ?? string.Empty;
        // The filtered row count can change, so the page number goes back to 1 to stay in range.
        currentPage = 1;
    }

    private void ToggleDirectionFilter(string status)
    {
        if (selectedDirections.Contains(status))
        {
            // Removing the last remaining status is refused, so at least one direction is always
            // shown.
            if (selectedDirections.Count > 1)
                selectedDirections.Remove(status);
        }
        else
        {
            selectedDirections.Add(status);
        }
        currentPage = 1;
    }

    private string DirectionChipClass(string status) =>
        selectedDirections.Contains(status) ? "seg-btn seg-btn-active" : "seg-btn";

    /// <summary>
    /// Keys are 0 until a source is chosen, so this needs a record column, a measure column and a
    /// key for the current mode.
    /// </summary>
    private bool CanRun =>
        !string.IsNullOrEmpty(selectedRecordColumn)
        && !string.IsNullOrEmpty(selectedMeasureColumn)
        && (IsWorkbookMode ? selectedDatasetKey > 0 : selectedSnapshotKey > 0);

    private bool HasResults => result is not null && result.Rows.Count > 0;
    private bool ShowScopePane => !IsWorkbookMode && scopeLevels.Count > 0;
    /// <summary>
    /// A description that is the same column as the record would repeat it, so it is hidden then.
    /// </summary>
    private bool ShowDescription => !string.IsNullOrEmpty(descriptionColumn) && descriptionColumn != selectedRecordColumn;

    /// <summary>
    /// Keeps rows whose status is selected and, when search text is present, whose record or label
    /// contains it case-insensitively; the list is rebuilt on each access.
    /// </summary>
    private List<RenderRow> FilteredRows =>
        renderRows
            .Where(r =>
                selectedDirections.Contains(r.Status)
                && (string.IsNullOrWhiteSpace(searchText)
                    || (r.Record?.Contains(searchText, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (r.Label?.Contains(searchText, StringComparison.OrdinalIgnoreCase) ?? false)))
            .ToList();

    /// <summary>
    /// Record, optional description and direction, plus either two columns or one per snapshot; for
    /// example heat style with a description and 6 snapshots gives 1 + 1 + 1 + 6 = 9.
    /// </summary>
    private int ColumnCount => 1 + (ShowDescription ? 1 : 0) + 1
        + (displayStyle == "sparkline" ? 2 : (result?.Snapshots.Count ?? 0));
    /// <summary>
    /// Never less than 1, even with no rows; 101 rows at 50 per page gives 3 pages.
    /// </summary>
    private int TotalPages => FilteredRows.Count == 0 ? 1 : (int)Math.Ceiling(FilteredRows.Count / (double)pageSize);

    private IEnumerable<RenderRow> SortedRows => ApplySort(FilteredRows);
    /// <summary>
    /// Page 2 at 50 rows per page skips the first 50 sorted rows.
    /// </summary>
    private IEnumerable<RenderRow> PagedRows => SortedRows.Skip((currentPage - 1) * pageSize).Take(pageSize);

    protected override async Task OnInitializedAsync()
    {
        // The auth provider is awaited first because the role flags and user key are read from it
        // right after.
        await AuthState.GetCurrentUserAsync();
        currentUserIsAdmin = AuthState.IsAdmin || AuthState.IsPowerUser;
        currentUserKey = AuthState.CurrentUser?.UserKey ?? 0;

        if (currentUserIsAdmin)
        {
            var allSnapshots = await ConfigService.GetSnapshotDefinitionsAsync();
            // Snapshots that were never captured have no revisions to compare, so only those with
            // a capture time are offered.
            snapshots = allSnapshots.Where(s => s.LastCapturedAt.HasValue).ToList();
            workbookDatasets = await ConfigService.GetAccessibleHistoryDatasetsBulkAsync(currentUserKey, true);
        }

        isLoading = false;
    }

    private void SwitchSource(string type)
    {
        // Picking the source already in use keeps every current selection.
        if (selectedSourceType == type)
            return;

        selectedSourceType = type;
        ResetDataSelections();
    }

    /// <summary>
    /// Clears results, filters, column choices, scope and both sources' selections; sort, page,
    /// page size, tolerance and display settings are kept.
    /// </summary>
    private void ResetDataSelections()
    {
        result = null;
        renderRows = new List<RenderRow>();
        runError = string.Empty;
        searchText = string.Empty;
        selectedDirections.Clear();
        selectedDirections.Add("Improving");
        selectedDirections.Add("Stagnant");
        selectedDirections.Add("Reducing");

        ownLevelColumns = new List<ConfigDataLoadColumn>();
        numericColumns = new List<ConfigDataLoadColumn>();
        fieldDisplayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        scopeLevels = new List<(string, string)>();
        selectedScopeColumn = string.Empty;
        scopeValues = new List<string>();
        selectedScopeValue = string.Empty;
        selectedRecordColumn = string.Empty;
        descriptionColumn = string.Empty;
        selectedMeasureColumn = string.Empty;

        selectedSnapshotKey = 0;
        selectedSnapshotCode = string.Empty;
        revisions = new List<ConfigSnapshotRevision>();

        selectedDatasetKey = 0;
        selectedSheetKey = 0;
        selectedPhysicalTable = string.Empty;
        datasetRevisions = new List<ConfigDataLoadRevision>();
        workbookSheets = new List<ConfigDataLoadSheet>();
    }

    private int selectedSnapshotKey;

    /// <summary>
    /// Resetting comes first so columns from the earlier snapshot are gone even when the new value
    /// is 0 or not a number, which means no selection.
    /// </summary>
    private async Task OnSnapshotChanged(ChangeEventArgs e)
    {
        ResetDataSelections();

        if (!int.TryParse(e.Value?.ToString(), out var key) || key == 0) return;
        selectedSnapshotKey = key;
        isLoadingCols = true;
        // Renders the loading state before the metadata awaits begin.
        StateHasChanged();
        await LoadSnapshotMetadata(key);
        isLoadingCols = false;
    }

    private async Task LoadSnapshotMetadata(int snapshotKey)
    {
        var def = await ConfigService.GetSnapshotDefinitionAsync(snapshotKey);
        // With no definition the columns stay empty, so CanRun stays false.
        if (def is null)
        {
            runError = "Snapshot definition not found.";
            return;
        }
        selectedSnapshotCode = def.SnapshotCode;

        var cols = await DynamicDataService.GetUserDataTableColumnsAsync(def.SnapshotCode);
        // Rollup key and label columns describe parent levels, not the record, so they are kept
        // out of the column choices and used only for scope levels.
        ownLevelColumns = cols
            .Where(c => !c.ColumnName.StartsWith("_RollupKey_", StringComparison.Ordinal)
                        && !c.ColumnName.StartsWith("_RollupLabel_", StringComparison.Ordinal))
            .ToList();
        numericColumns = ownLevelColumns
            .Where(c => c.DataType is "Integer" or "Decimal")
            .ToList();

        var levelFields = await ConfigService.GetLevelFieldsAsync(def.LevelKey);
        // Blank display names are skipped, and a later field with the same name overwrites an
        // earlier one.
        foreach (var field in levelFields)
        {
            if (!string.IsNullOrWhiteSpace(field.DisplayName))
                fieldDisplayNames[field.FieldName] = field.DisplayName!;
        }
        var titleField = levelFields.FirstOrDefault(f => f.IsTitleField1)?.FieldName;
        var subtitleField = levelFields.FirstOrDefault(f => f.IsSubtitleField)?.FieldName;
        var title2Field = levelFields.FirstOrDefault(f => f.IsTitleField2)?.FieldName;

        var templateLevels = await ConfigService.GetTemplateLevelsAsync(def.TemplateKey);
        var levelNameLookup = templateLevels.ToDictionary(l => l.LevelKey, l => l.DisplayName);
        foreach (var col in cols)
        {
            // Only label rollup columns whose level key is a level of the template become scope
            // levels; "_RollupLabel_12" with level 12 in the template gives that column paired
            // with level 12's name, while key columns are ignored.
            if (TryParseRollupColumn(col.ColumnName, out var levelKey, out var isLabel) && isLabel
                && levelNameLookup.TryGetValue(levelKey, out var levelName))
            {
                scopeLevels.Add((col.ColumnName, levelName));
            }
        }

        selectedMeasureColumn = numericColumns.FirstOrDefault()?.ColumnName ?? string.Empty;
        // Record column default: the title field if it is one of the own-level columns, else the
        // first non-numeric column, else the first column, else empty.
        selectedRecordColumn = IsOwnLevelColumn(titleField) ? titleField! : ownLevelColumns.FirstOrDefault(c => c.DataType is not ("Integer" or "Decimal"))?.ColumnName ?? ownLevelColumns.FirstOrDefault()?.ColumnName ?? string.Empty;
        // The subtitle field is preferred over the second title field, and neither is used if it
        // equals the chosen record column.
        string? tooltipCandidate = IsOwnLevelColumn(subtitleField) ? subtitleField : IsOwnLevelColumn(title2Field) ? title2Field : null;
        descriptionColumn = tooltipCandidate != null && tooltipCandidate != selectedRecordColumn ? tooltipCandidate! : string.Empty;

        revisions = await ConfigService.GetRevisionsForSnapshotAsync(snapshotKey);
    }

    private int selectedDatasetKey;

    private async Task OnDatasetChanged(ChangeEventArgs e)
    {
        ResetDataSelections();

        // A value of 0 or a non-number leaves the page in its reset state.
        if (!int.TryParse(e.Value?.ToString(), out var key) || key == 0) return;
        selectedDatasetKey = key;
        isLoadingCols = true;
        StateHasChanged();
        await LoadDatasetMetadata(key);
        isLoadingCols = false;
    }

    private async Task LoadDatasetMetadata(int datasetKey)
    {
        var allSheets = await ConfigService.GetSheetsForDatasetAsync(datasetKey);
        // Keeps one sheet per physical table, the one with the lowest SheetOrder, then orders them
        // by SheetOrder; two sheets on one table with orders 3 and 1 leave only the one with order
        // 1.
        workbookSheets = allSheets
            .GroupBy(s => s.PhysicalTableName)
            .Select(g => g.OrderBy(s => s.SheetOrder).First())
            .OrderBy(s => s.SheetOrder)
            .ToList();

        // Revisions are loaded before the empty-sheet check, so they are set even when the dataset
        // has no sheets.
        datasetRevisions = await ConfigService.GetRevisionsForDatasetAsync(datasetKey);

        if (workbookSheets.Count == 0) return;

        ConfigDataLoadSheet? bestSheet = null;
        // Fetches each sheet's columns in order and stops at the first sheet with a numeric
        // column, since a measure must be numeric; with none found the first sheet is used.
        foreach (var s in workbookSheets)
        {
            var cols = await ConfigService.GetColumnsForSheetAsync(s.SheetKey);
            if (cols.Any(c => c.DataType is "Integer" or "Decimal"))
            {
                bestSheet = s;
                break;
            }
        }

        var pick = bestSheet ?? workbookSheets[0];
        selectedSheetKey = pick.SheetKey;
        await LoadColumnsForSheet(pick.SheetKey);
    }

    private async Task OnSheetChanged(ChangeEventArgs e)
    {
        // Unlike a dataset change this keeps the dataset, its sheets, revisions, search and
        // direction filters, clearing only what depends on the sheet's columns; an invalid value
        // changes nothing.
        if (!int.TryParse(e.Value?.ToString(), out var key) || key == 0) return;
        result = null;
        renderRows = new List<RenderRow>();
        runError = string.Empty;
        ownLevelColumns = new List<ConfigDataLoadColumn>();
        numericColumns = new List<ConfigDataLoadColumn>();
        fieldDisplayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        selectedRecordColumn = string.Empty;
        descriptionColumn = string.Empty;
        selectedMeasureColumn = string.Empty;

        isLoadingCols = true;
        StateHasChanged();

        selectedSheetKey = key;
        await LoadColumnsForSheet(key);

        isLoadingCols = false;
    }

    private async Task LoadColumnsForSheet(int sheetKey)
    {
        var sheet = workbookSheets.FirstOrDefault(s => s.SheetKey == sheetKey);
        // A sheet key not in workbookSheets leaves the column lists as they are.
        if (sheet is null) return;
        selectedPhysicalTable = sheet.PhysicalTableName;

        var cols = await ConfigService.GetColumnsForSheetAsync(sheetKey);
        ownLevelColumns = cols;
        numericColumns = cols
            .Where(c => c.DataType is "Integer" or "Decimal")
            .ToList();

        fieldDisplayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var dataset = workbookDatasets.FirstOrDefault(d => d.DatasetKey == selectedDatasetKey);
        // Names come from every template on the dataset's data source, from levels whose table is
        // the sheet's physical table; the first non-blank name for a field wins, unlike snapshot
        // mode where a later one overwrites.
        if (dataset?.DataSourceKey.HasValue == true)
        {
            var allTemplates = await ConfigService.GetAllTemplatesAsync();
            foreach (var t in allTemplates.Where(t => t.DataSourceKey == dataset.DataSourceKey.Value))
            {
                var templateLevels = await ConfigService.GetTemplateLevelsAsync(t.TemplateKey);
                foreach (var level in templateLevels.Where(l => l.TableName == sheet.PhysicalTableName))
                {
                    var levelFields = await ConfigService.GetLevelFieldsAsync(level.LevelKey);
                    foreach (var field in levelFields)
                    {
                        if (!fieldDisplayNames.ContainsKey(field.FieldName)
                            && !string.IsNullOrWhiteSpace(field.DisplayName))
                        {
                            fieldDisplayNames[field.FieldName] = field.DisplayName!;
                        }
                    }
                }
            }
        }

        selectedMeasureColumn = numericColumns.FirstOrDefault()?.ColumnName ?? string.Empty;
        // Unlike snapshot mode, date columns are also passed over when picking the default record
        // column.
        selectedRecordColumn = ownLevelColumns
            .FirstOrDefault(c => c.DataType is not ("Integer" or "Decimal" or "Date"))?.ColumnName
            ?? ownLevelColumns.FirstOrDefault()?.ColumnName
            ?? string.Empty;
        descriptionColumn = string.Empty;
    }

    private async Task OnScopeLevelChanged(ChangeEventArgs e)
    {
        selectedScopeColumn = e.Value?.ToString() ?? string.Empty;
        selectedScopeValue = string.Empty;
        // A new scope level invalidates the old value; an empty level means no scope filter.
        scopeValues = new List<string>();

        if (!string.IsNullOrEmpty(selectedScopeColumn) && !string.IsNullOrEmpty(selectedSnapshotCode))
        {
            try
            {
                // Any failure while fetching distinct values leaves an empty list, and otherwise
                // the first value becomes the default.
                scopeValues = await DynamicDataService.GetDistinctColumnValuesAsync(selectedSnapshotCode!, selectedScopeColumn);
            }
            catch
            {
                scopeValues = new List<string>();
            }
            selectedScopeValue = scopeValues.FirstOrDefault() ?? string.Empty;
        }
    }
    private void OnScopeValueChanged(ChangeEventArgs e) => selectedScopeValue = e.Value?.ToString() ?? string.Empty;
    private void OnRecordChanged(ChangeEventArgs e) => selectedRecordColumn = e.Value?.ToString() ?? string.Empty;
    private void OnDescriptionChanged(ChangeEventArgs e) => descriptionColumn = e.Value?.ToString() ?? string.Empty;
    private void OnMeasureChanged(ChangeEventArgs e) => selectedMeasureColumn = e.Value?.ToString() ?? string.Empty;

    private void OnToleranceChanged(ChangeEventArgs e)
    {
        // Negative or unparsable input keeps the previous tolerance; existing rows are
        // reclassified only on the next Run, since Classify is called only from BuildRenderRows.
        if (double.TryParse(e.Value?.ToString(), out var t) && t >= 0) stagnantTolerance = t;
    }

    private void OnPageSizeChanged(ChangeEventArgs e)
    {
        // The page resets even when the new size is rejected.
        if (int.TryParse(e.Value?.ToString(), out var s) && s > 0) pageSize = s;
        currentPage = 1;
    }
    /// <summary>
    /// Page 9 with 3 total pages goes to page 3.
    /// </summary>
    private void GoToPage(int page) => currentPage = Math.Clamp(page, 1, Math.Max(1, TotalPages));

    /// <summary>
    /// Returns the first, last, current and neighbouring pages, with -1 marking a gap; 10 pages
    /// with page 5 current gives 1, -1, 4, 5, 6, -1, 10, and 3 pages with page 1 current gives 1,
    /// 2, 3.
    /// </summary>
    private IEnumerable<int> GetPageNumbers(int totalPages)
    {
        var pages = new List<int>();
        var shown = new HashSet<int>();
        void Add(int p)
        {
            if (p >= 1 && p <= totalPages && shown.Add(p)) pages.Add(p);
        }
        Add(1); Add(currentPage - 1); Add(currentPage); Add(currentPage + 1); Add(totalPages);
        pages.Sort();

        var result = new List<int>();
        for (var i = 0; i < pages.Count; i++)
        {
            if (i > 0 && pages[i] - pages[i - 1] > 1) result.Add(-1);
            result.Add(pages[i]);
        }
        return result;
    }

    private async Task Run()
    {
        // Old results are cleared before the CanRun check, so they vanish even when the run cannot
        // start.
        runError = string.Empty;
        result = null;
        renderRows = new List<RenderRow>();
        if (!CanRun) return;

        isRunning = true;
        // Renders the running state before the data call.
        StateHasChanged();

        try
        {
            List<(int Rev, DateTime At, bool IsLatest)> snapshotRevs;
            string sourceTable;

            if (IsWorkbookMode)
            {
                if (datasetRevisions.Count == 0)
                {
                    runError = "This workbook has no upload history yet.";
                    return;
                }
                // IsLatest is true only for the highest revision number of all, which may still be
                // among those kept.
                var maxRev = datasetRevisions.Max(r => r.RevisionNumber);
                // Keeps the highest-numbered revisions, then reorders them oldest first so values
                // run left to right in time; revisions 1 to 10 with a limit of 6 give 5 to 10. The
                // data period date is used when present, else the upload date.
                snapshotRevs = datasetRevisions
                    .OrderByDescending(r => r.RevisionNumber)
                    .Take(selectedSnapshotLimit > 0 ? selectedSnapshotLimit : datasetRevisions.Count)
                    .OrderBy(r => r.RevisionNumber)
                    .Select(r => (r.RevisionNumber, r.DataPeriodDate ?? r.UploadedDate, r.RevisionNumber == maxRev))
                    .ToList();
                sourceTable = selectedPhysicalTable!;
            }
            else
            {
                if (revisions.Count == 0)
                {
                    runError = "This snapshot has no captures yet.";
                    return;
                }
                var overallMax = revisions.Max(r => r.RevisionNumber);
                // Same selection as the workbook branch, dated by capture time.
                snapshotRevs = revisions
                    .OrderByDescending(r => r.RevisionNumber)
                    .Take(selectedSnapshotLimit > 0 ? selectedSnapshotLimit : revisions.Count)
                    .OrderBy(r => r.RevisionNumber)
                    .Select(r => (r.RevisionNumber, r.CapturedAt, r.RevisionNumber == overallMax))
                    .ToList();
                sourceTable = selectedSnapshotCode!;
            }

            // A direction needs at least two points in time.
            if (snapshotRevs.Count < 2)
            {
                runError = IsWorkbookMode
                    ? "Need at least two uploads to show a direction."
                    : "Need at least two captures to show a direction.";
                return;
            }

            // Scope applies only in snapshot mode with a level chosen; the value may be empty when
            // that level had no values.
            var scopeCol = IsWorkbookMode || string.IsNullOrEmpty(selectedScopeColumn) ? null : selectedScopeColumn;
            var scopeVal = IsWorkbookMode || string.IsNullOrEmpty(selectedScopeColumn) ? null : selectedScopeValue;

            // The description column is sent only when it would be shown.
            result = await DynamicDataService.GetMatrixDataAsync(
                sourceTable, selectedRecordColumn!, selectedMeasureColumn!,
                ShowDescription ? descriptionColumn : null,
                scopeCol, scopeVal, snapshotRevs);

            BuildRenderRows();
        }
        catch (Exception ex)
        {
            runError = $"Analysis failed: {ex.Message}";
        }
        finally
        {
            // Runs after the early returns inside the try as well, so the running flag is always
            // cleared.
            isRunning = false;
        }
    }

    private void SortBy(string column)
    {
        // Clicking the current column flips the order; a new column starts ascending for text and
        // status, descending for numeric columns.
        if (sortColumn == column) sortAscending = !sortAscending;
        else
        {
            sortColumn = column;
            sortAscending = column is "Record" or "Label" or "Status";
        }
        currentPage = 1;
    }

    private IEnumerable<RenderRow> ApplySort(IEnumerable<RenderRow> rows)
    {
        // With no sort column the rows keep the order from BuildRenderRows: Reducing, Stagnant,
        // Improving, then record.
        if (string.IsNullOrEmpty(sortColumn)) return rows;

        // Key selector for the sort column; status uses the same rank as the default order.
        Func<RenderRow, IComparable?> key = sortColumn switch
        {
            "Record" => r => r.Record,
            "Label" => r => r.Label,
            "Status" => r => r.Status == "Reducing" ? (IComparable)0 : r.Status == "Stagnant" ? (IComparable)1 : (IComparable)2,
            "InitialValue" => r => r.InitialValue,
            var s when s.StartsWith("Delta_", StringComparison.Ordinal)
                       && int.TryParse(s.Substring("Delta_".Length), out var idx)
                => r =>
                {
                    // In value mode Delta_0 sorts by the second snapshot's value, the one the
                    // delta ends at; in trend mode by the delta itself; indexes past the list give
                    // null.
                    return valueDisplayMode == "value"
                        ? (idx + 1 < r.Values.Count ? r.Values[idx + 1] : null)
                        : (idx < r.Deltas.Count ? r.Deltas[idx] : null);
                }
            , _ => _ => null
        };
        // Nulls come before values when ascending; an unknown column yields all-null keys, so the
        // stable sort leaves the order unchanged.
        return sortAscending ? rows.OrderBy(key) : rows.OrderByDescending(key);
    }

    private string SortIndicator(string column) => sortColumn != column ? string.Empty : (sortAscending ? " ↑" : " ↓");

    /// <summary>
    /// A new result invalidates the old sort, search and filters, so they go back to defaults
    /// before rows are derived.
    /// </summary>
    private void BuildRenderRows()
    {
        renderRows = new List<RenderRow>();
        sortColumn = string.Empty;
        sortAscending = true;
        searchText = string.Empty;

        selectedDirections.Clear();
        selectedDirections.Add("Improving");
        selectedDirections.Add("Stagnant");
        selectedDirections.Add("Reducing");

        if (result is null) return;

        foreach (var row in result.Rows)
        {
            var status = Classify(row.Values);
            var deltas = new List<decimal?>();
            // n values give n - 1 deltas, and a delta is null when either neighbour is null; [10,
            // null, 14] gives [null, null].
            for (int i = 1; i < row.Values.Count; i++)
            {
                deltas.Add(row.Values[i] is not null && row.Values[i - 1] is not null
                    ? row.Values[i] - row.Values[i - 1]
                    : null);
            }
            renderRows.Add(new RenderRow
            {
                Record = row.Record,
                Label = row.Label,
                Status = status,
                InitialValue = row.Values.FirstOrDefault(v => v.HasValue),
                Deltas = deltas,
                Values = row.Values
            });
        }

        // Default order puts Reducing rows first, then Stagnant, then Improving, each by record
        // with ordinal comparison.
        renderRows = renderRows
            .OrderBy(r => r.Status == "Reducing" ? 0 : r.Status == "Stagnant" ? 1 : 2)
            .ThenBy(r => r.Record, StringComparer.Ordinal)
            .ToList();

        // Zero when no delta exists; deltas of -8 and 3 give 8.
        maxAbsDelta = renderRows
            .SelectMany(r => r.Deltas)
            .Where(d => d.HasValue)
            .Select(d => Math.Abs(d!.Value))
            .DefaultIfEmpty(0)
            .Max();

        currentPage = 1;
    }

    /// <summary>
    /// Fits a least-squares line through the non-null points, using each value's snapshot index as
    /// x so gaps keep their spacing, and judges direction by the fitted change between the first
    /// and last point.
    /// </summary>
    private string Classify(List<decimal?> values)
    {
        var xs = new List<double>();
        var ys = new List<double>();
        for (int i = 0; i < values.Count; i++)
        {
            if (values[i] is not null)
            {
                xs.Add(i);
                ys.Add((double)values[i]!.Value);
            }
        }
        // With fewer than two points no line can be fitted.
        if (xs.Count < 2) return "Stagnant";

        double n = xs.Count, sx = 0, sy = 0, sxx = 0, sxy = 0;
        for (int i = 0; i < xs.Count; i++)
        {
            sx += xs[i]; sy += ys[i]; sxx += xs[i] * xs[i]; sxy += xs[i] * ys[i];
        }

        double denom = (n * sxx - sx * sx);
        // The denominator is zero only when all x are equal, in which case the slope is taken as
        // 0.
        double slope = denom == 0 ? 0 : (n * sxy - sx * sy) / denom;
        // For values [100, null, 110, 120] the points are x 0, 2, 3; slope = (3·580 − 5·330) /
        // (3·13 − 25) = 90 / 14 ≈ 6.43, and the span over x 0 to 3 is about 19.3, above the
        // default 5, so the row is Improving.
        double totalSpan = slope * (xs[^1] - xs[0]);

        // A span exactly equal to the tolerance still counts as Stagnant.
        if (Math.Abs(totalSpan) <= stagnantTolerance) return "Stagnant";
        return totalSpan > 0 ? "Improving" : "Reducing";
    }

    /// <summary>
    /// Reads the level key after a rollup prefix, testing the label prefix first; a suffix that is
    /// not an integer returns false with levelKey 0.
    /// </summary>
    private static bool TryParseRollupColumn(string columnName, out int levelKey, out bool isLabel)
    {
        levelKey = 0;
        isLabel = false;
        if (columnName.StartsWith("_RollupLabel_", StringComparison.Ordinal))
        {
            isLabel = true;
            return int.TryParse(columnName.Substring("_RollupLabel_".Length), out levelKey);
        }
        if (columnName.StartsWith("_RollupKey_", StringComparison.Ordinal))
        {
            isLabel = false;
            return int.TryParse(columnName.Substring("_RollupKey_".Length), out levelKey);
        }
        return false;
    }

    private bool IsOwnLevelColumn(string? c) => !string.IsNullOrEmpty(c) && ownLevelColumns.Any(o => o.ColumnName == c);

    /// <summary>
    /// Uses the field's display name when a non-blank one is known, else the raw column name, and
    /// spaces out either one.
    /// </summary>
    private string FieldLabel(string column)
    {
        var raw = fieldDisplayNames.TryGetValue(column, out var label) && !string.IsNullOrWhiteSpace(label)
            ? label!
            : column;
        return Humanize(raw);
    }

    private static string Humanize(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return name;
        // Inserts a space between a lowercase letter or digit and a capital, and between a run of
        // capitals and a capitalised word: "TotalSales" becomes "Total Sales", "HTMLReport"
        // becomes "HTML Report", "Q3Revenue" becomes "Q3 Revenue".
        return System.Text.RegularExpressions.Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
    }

    /// <summary>
    /// Whole numbers get thousands separators in the current culture and fractions up to two
    /// decimals without grouping; 1234 gives "1,234" and 1234.5 gives "1234.5".
    /// </summary>
    private static string FmtInitial(decimal? v) =>
        v is null ? "—" : (v.Value == Math.Floor(v.Value) ? v.Value.ToString("N0") : v.Value.ToString("0.##"));

    private static string FmtDelta(decimal? d)
    {
        if (d is null) return "—";
        // Zero gets its own text so it shows no rising or falling arrow.
        if (d.Value == 0) return "— 0";
        var arrow = d.Value > 0 ? "↗" : "↘";
        var sign = d.Value > 0 ? "+" : string.Empty;
        var num = d.Value == Math.Floor(d.Value) ? d.Value.ToString("N0") : d.Value.ToString("0.##");
        return $"{arrow} {sign}{num}";
    }

    private MarkupString DirectionPill(string status)
    {
        // Any status other than Improving or Reducing is styled like Stagnant.
        var (bg, fg, arrow) = status switch
        {
            "Improving" => ("#EAF3DE", "#27500A", "↗"),
            "Reducing"  => ("#FCEBEB", "#A32D2D", "↘"),
            _           => ("#E7E6DF", "#5F5E5A", "→")
        };
        return new MarkupString(
            $"<span style=\"display:inline-flex;align-items:center;gap:5px;font-size:0.8rem;padding:3px 11px;border-radius:4px;background:{bg};color:{fg};\">" +
            $"<span style=\"font-size:0.95rem;line-height:1;\">{arrow}</span>{status}</span>");
    }

    /// <summary>
    /// Null and zero deltas are neutral; outside heat mode only the text colour changes, and in
    /// heat mode the background opacity runs from 0.04 to 0.50 by the delta's share of maxAbsDelta,
    /// so 4 against a maximum of 8 gives 0.04 + 0.5 × 0.46 = 0.27. Invariant culture keeps a dot as
    /// the CSS decimal point.
    /// </summary>
    private static string DeltaStyle(decimal? d, string mode, decimal maxAbsDelta)
    {
        if (d is null || d.Value == 0) return "text-align:center;color:#7a7a75;";

        bool positive = d.Value > 0;
        var fg = positive ? "#27500A" : "#A32D2D";

        if (mode != "heat")
            return $"text-align:center;color:{fg};";

        var ratio = maxAbsDelta > 0 ? Math.Min(1m, Math.Abs(d.Value) / maxAbsDelta) : 0m;
        var alpha = (0.04m + ratio * 0.46m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        var rgb = positive ? "39,80,10" : "163,45,45";
        return $"text-align:center;color:{fg};background:rgba({rgb},{alpha});";
    }


    private static MarkupString BuildSparkline(List<decimal?> values, string status)
    {
        // Keeps each non-null value with its original index, so gaps stay spaced out along the
        // line.
        var pts = values.Select((v, i) => (Idx: i, Val: v)).Where(x => x.Val is not null).ToList();
        if (pts.Count < 2) return new MarkupString(string.Empty);
        decimal min = pts.Min(p => p.Val!.Value), max = pts.Max(p => p.Val!.Value);
        decimal range = max - min;
        int count = values.Count;
        string toPt((int Idx, decimal? Val) p)
        {
            // With 4 snapshots index 0 maps to x 3 and index 3 to x 477; the smallest value maps
            // to y 25, the largest to y 3, and a flat series to y 14.
            decimal x = count > 1 ? 3 + (decimal)(474 * p.Idx) / (count - 1) : 240;
            decimal y = range > 0 ? 25 - 22 * (p.Val!.Value - min) / range : 14;
            return x.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "," + y.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        }
        string points = string.Join(" ", pts.Select(toPt));
        var color = status switch { "Improving" => "#27500A", "Reducing" => "#A32D2D", _ => "#5F5E5A" };
        int w = 480, h = 28;
        // With preserveAspectRatio none the drawing stretches to the cell width, and vector-effect
        // keeps the stroke width from stretching with it.
        return new MarkupString(
            $"<svg viewBox=\"0 0 {w} {h}\" preserveAspectRatio=\"none\" style=\"display:block; width:100%; height:{h}px;\">" +
            $"<polyline points=\"{points}\" fill=\"none\" stroke=\"{color}\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" vector-effect=\"non-scaling-stroke\"/></svg>");
    }

    /// <summary>
    /// Exports every filtered and sorted row, not just the current page; in trend mode the first
    /// snapshot column holds raw values and the rest hold deltas, in value mode all hold raw
    /// values.
    /// </summary>
    private async Task ExportExcel()
    {
        if (result is null || result.Rows.Count == 0) return;
        using var wb = new ClosedXML.Excel.XLWorkbook();
        var ws = wb.Worksheets.Add("Data Matrix");

        bool showDesc = ShowDescription;
        bool showTrend = valueDisplayMode == "trend";
        var headers = new List<string> { FieldLabel(selectedRecordColumn) };
        if (showDesc) headers.Add(FieldLabel(descriptionColumn));
        headers.Add("Direction");
        headers.Add(result.Snapshots[0].CapturedDate.ToString("dd MMM yyyy"));
        headers.AddRange(result.Snapshots.Skip(1).Select(s => (showTrend ? "Δ " : string.Empty) + s.CapturedDate.ToString("dd MMM yyyy")));

        for (int c = 0; c < headers.Count; c++)
        {
            var cell = ws.Cell(1, c + 1);
            cell.Value = headers[c];
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#DEEAF1");
        }

        // Values are taken again from the matrix result by record, so the export does not depend
        // on RenderRow's lists.
        var byRecord = result.Rows.ToDictionary(r => r.Record, r => r.Values);
        int excelRow = 2;
        foreach (var row in SortedRows)
        {
            int col = 1;
            ws.Cell(excelRow, col++).Value = row.Record;
            if (showDesc) ws.Cell(excelRow, col++).Value = row.Label ?? string.Empty;
            ws.Cell(excelRow, col++).Value = row.Status;
            // A row whose record is not found gets only its record, description and direction
            // cells.
            if (byRecord.TryGetValue(row.Record, out var values))
            {
                for (int i = 0; i < values.Count; i++)
                {
                    var cell = ws.Cell(excelRow, col++);
                    if (showTrend && i > 0)
                    {
                        decimal? d = values[i] is not null && values[i - 1] is not null
                            ? values[i] - values[i - 1]
                            : null;
                        if (d is null)
                        {
                            cell.Value = "—";
                        }
                        else
                        {
                            cell.Value = d.Value;
                            // Positive deltas show a leading plus sign and zero shows as 0.
                            cell.Style.NumberFormat.Format = "+#,##0.##;-#,##0.##;0";
                        }
                    }
                    else
                    {
                        if (values[i] is null)
                        {
                            cell.Value = "—";
                        }
                        else
                        {
                            cell.Value = values[i]!.Value;
                            cell.Style.NumberFormat.Format = "#,##0.##";
                        }
                    }
                }
            }
            excelRow++;
        }
        ws.Columns().AdjustToContents();

        using var ms = new System.IO.MemoryStream();
        wb.SaveAs(ms);
        // The workbook is sent as base64 to the browser's triggerFileDownload function along with
        // its MIME type and a file name stamped with the current local date.
        var base64 = Convert.ToBase64String(ms.ToArray());
        var filename = $"data-matrix-{DateTime.Now:yyyy-MM-dd}.xlsx";
        await JS.InvokeVoidAsync("triggerFileDownload",
            base64,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            filename);
    }
}
