/*
 * Blazor page that lets a signed-in user chart how numeric columns of an uploaded dataset sheet,
 * or of a captured snapshot, change across revisions or across the days of a date column, with
 * filters, one split column, several chart types, saved searches and an Excel export. Picking a
 * source loads its sheets, columns, revisions and display names into fields. RunAnalysis then
 * reads those fields plus the measure and filter rows, queries DynamicDataService and stores a
 * TrendResult. Drawing happens afterwards: OnAfterRenderAsync sees a new result while
 * chartInitialised is false and calls RenderChart, which builds Chart.js configuration as script
 * text and runs it through JS eval. The last* fields freeze the settings of the most recent run,
 * so captions, legends and exports describe the plotted result rather than the controls as they
 * now stand.
 */
using ClosedXML.Excel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages.Reports;

[Authorize]
[Route("/reports/trend")]
public partial class TrendGraph
{
    /// <summary>
    /// Services supplied by dependency injection; the null! initialisers only quiet nullable
    /// warnings, because the framework assigns injected properties before the lifecycle methods
    /// run.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private AppAuthStateProvider AuthState { get; set; } = null!;
    [Inject] private DynamicDataService DynamicDataService { get; set; } = null!;
    [Inject] private ConfigService ConfigService { get; set; } = null!;

    /// <summary>
    /// Starts true so the page can show a loading state until OnInitializedAsync has fetched
    /// datasets and saved searches; it is cleared at the end of that method.
    /// </summary>
    private bool isLoadingDatasets = true;
    private bool isLoadingColumns  = false;
    private bool isRunning         = false;   // true while RunAnalysis is executing
    /// <summary>
    /// Message for the last refused or failed run; cleared at the start of each run, when a saved
    /// search is loaded and when the source changes.
    /// </summary>
    private string runError        = string.Empty;
    private bool controlsCollapsed = false;
    /// <summary>
    /// Data-load datasets this user may report on; OnDatasetChanged accepts a "ds:" token only if
    /// its key appears in this list.
    /// </summary>
    private List<ConfigDataLoadDataset> datasets = [];
    /// <summary>
    /// One entry per physical table after LoadDatasetMetadata removes duplicate sheets; emptied for
    /// snapshot sources so no dataset sheet can be found in snapshot mode.
    /// </summary>
    private List<ConfigDataLoadSheet>   sheets   = [];
    /// <summary>
    /// Measure candidates, limited to Integer and Decimal columns; dateColumns and allColumns below
    /// are replaced together with this list whenever the source or sheet changes.
    /// </summary>
    private List<ConfigDataLoadColumn>  numericColumns = [];
    private List<ConfigDataLoadColumn>  dateColumns    = [];
    private List<ConfigDataLoadColumn>  allColumns     = [];
    /// <summary>
    /// Revision list for the current source; RunAnalysis replaces it on each run, re-fetched for
    /// datasets or converted from snapshotRevisions for snapshots, and ExportExcel reads upload
    /// times and data periods from it.
    /// </summary>
    private List<ConfigDataLoadRevision> allRevisions  = [];
    private List<ConfigTrendSavedSearch> savedSearches = [];
    /// <summary>
    /// Settings captured by the last RunAnalysis that got past its checks; BuildChartCaption,
    /// RenderChart and ExportExcel read these rather than the live controls.
    /// </summary>
    private bool      lastDailyMode       = false;
    private bool      lastDailyCumulative = false;
    /// <summary>
    /// "revision", "daily-cumulative" or "daily-total"; any other value behaves as revision mode
    /// because IsDailyMode matches only the two daily names.
    /// </summary>
    private string    trendMode           = "revision";
    private string    selectedDateColumn  = string.Empty;
    private string    lastDateColumn      = string.Empty;
    /// <summary>
    /// Filled only for admin and power users in OnInitializedAsync, so for anyone else every "ss:"
    /// token fails the membership check in OnDatasetChanged.
    /// </summary>
    private List<ConfigSnapshotDefinition>  snapshotDefinitions = [];
    private List<ConfigSnapshotRevision>    snapshotRevisions   = [];
    /// <summary>
    /// "dataload" or "snapshot"; decides which branch RunAnalysis, LoadDistinctValues and
    /// SaveSearch take.
    /// </summary>
    private string selectedSourceType = "dataload";
    private int    selectedSnapshotKey  = 0;
    /// <summary>
    /// The snapshot code doubles as the table name for snapshot queries and distinct-value lookups.
    /// </summary>
    private string selectedSnapshotCode = string.Empty;
    private int    selectedDatasetKey     = 0;
    private int    selectedSheetKey       = 0;
    /// <summary>
    /// Saved search picked in the list, acted on by LoadSavedSearch and ConfirmDeleteSavedSearch;
    /// zero means none is picked.
    /// </summary>
    private int    selectedSavedSearchKey = 0;

    private bool IsDailyMode => trendMode is "daily-cumulative" or "daily-total";
    private bool IsSnapshotSource => selectedSourceType == "snapshot";
    /// <summary>
    /// Encodes the current source in the form OnDatasetChanged parses: snapshot key 7 gives "ss:7",
    /// dataset key 12 gives "ds:12", and no selection gives an empty string.
    /// </summary>
    private string SelectedSourceToken => IsSnapshotSource
        ? (selectedSnapshotKey > 0 ? $"ss:{selectedSnapshotKey}" : string.Empty)
        : (selectedDatasetKey  > 0 ? $"ds:{selectedDatasetKey}"  : string.Empty);
    /// <summary>
    /// Number of revisions kept in revision mode; RunAnalysis treats zero or less as no limit, and
    /// the daily paths ignore it.
    /// </summary>
    private int    selectedRevisionLimit  = 10;
    private string selectedChartType      = "line";
    /// <summary>
    /// "DataPeriodDate" makes the date range test use a revision's data period where one is set;
    /// every other value, including this default, tests the upload date.
    /// </summary>
    private string selectedDateFilterField = "UploadedDate";
    private DateTime? selectedDateFrom;
    private DateTime? selectedDateTo;
    /// <summary>
    /// True when any revision of the loaded dataset has a data period; ExportExcel adds its "Data
    /// Period" column only then, and snapshot sources set it false.
    /// </summary>
    private bool datasetHasDataPeriodDates = false;

    /// <summary>
    /// Reads only the last* fields, so it describes the chart as last run. Example: a cumulative
    /// daily run on a column "InvDate" with display name "Invoice Date" gives "Running cumulative
    /// total by Invoice Date"; a column without a display name shows its raw name.
    /// </summary>
    private string BuildChartCaption()
    {
        // One point per upload: the value HAS no period — it is that upload's total.
        if (!lastDailyMode)
            return "One point per upload — each is that upload's own total";

        var showing = fieldDisplayNames.TryGetValue(lastDateColumn, out var lbl) ? lbl : lastDateColumn;
        return lastDailyCumulative
            ? $"Running cumulative total by {showing}"
            : $"Each day's own total by {showing}";
    }

    /// <summary>
    /// Measure rows being edited; every reset leaves one empty row and RemoveMeasure never removes
    /// the last row, so there is always a row to bind to.
    /// </summary>
    private List<MeasureRow> selectedMeasures = [new()];

    /// <summary>
    /// Deletion is allowed for the creator of the search or for users flagged admin, which here
    /// also covers power users because of how OnInitializedAsync sets currentUserIsAdmin.
    /// </summary>
    private bool CanDeleteSelectedSearch
    {
        get
        {
            if (selectedSavedSearchKey <= 0) return false;
            var s = savedSearches.FirstOrDefault(s => s.SavedSearchKey == selectedSavedSearchKey);
            return s != null && (currentUserIsAdmin || s.CreatedByUserKey == currentUserKey);
        }
    }

    /// <summary>
    /// A row with no column chosen doesn't count, so a list holding only blank rows blocks running
    /// and saving.
    /// </summary>
    private bool HasValidMeasure =>
        selectedMeasures.Any(m => !string.IsNullOrEmpty(m.MeasureColumn));

    /// <summary>
    /// Checks the chart type of the last run, not the current selector, so picking "table" shows a
    /// table only after the next run.
    /// </summary>
    private bool IsTableView =>
        lastChartType == "table" && trendResult != null && trendResult.Points.Count > 0;

    /// <summary>
    /// Mirrors the early returns in SaveSearch and also blocks a second save while one is still in
    /// progress.
    /// </summary>
    private bool CanSaveSearch =>
        !string.IsNullOrWhiteSpace(saveSearchName) &&
        (IsSnapshotSource ? selectedSnapshotKey > 0 : selectedDatasetKey > 0) &&
        HasValidMeasure &&
        !isSavingSearch;

    /// <summary>
    /// Running needs only one measure with a column; filters and the date range are optional.
    /// </summary>
    private bool CanRun => HasValidMeasure;

    /// <summary>
    /// Filter rows being edited; rows with no column are dropped when a query is built or a search
    /// is saved.
    /// </summary>
    private List<FilterRow> activeFilters = [];
    /// <summary>
    /// Index of the filter row whose value dropdown is open, -1 for none; RemoveFilter shifts it so
    /// it keeps pointing at the same row.
    /// </summary>
    private int openFilterIndex = -1;
    /// <summary>
    /// Cache of distinct values per filter column, keyed by column name; cleared whenever the
    /// source or sheet changes, since the values come from that source's table.
    /// </summary>
    private Dictionary<string, List<string>> filterDistinctValues = [];

    // Maps column name → display name, built once on dataset load
    private Dictionary<string, string> fieldDisplayNames = new(StringComparer.OrdinalIgnoreCase);


    // ── State ─────────────────────────────────────────────────────────────────
    private DynamicDataService.TrendResult? trendResult;
    /// <summary>
    /// Chart dataset indices hidden through the legend. They are positions in the series order
    /// RenderChart uses, MeasureLabel then GroupLabel, which LegendKeys also produces; RunAnalysis
    /// clears the set because a new result renumbers the series.
    /// </summary>
    private HashSet<int> hiddenSeriesIndices = [];
    /// <summary>
    /// False means the current result is not yet drawn; OnAfterRenderAsync draws only while it is
    /// false and RenderChart sets it once it gets past its empty-result check, so each result is
    /// drawn once rather than on every re-render.
    /// </summary>
    private bool chartInitialised = false;
    /// <summary>
    /// Column of the split filter in the last run, or empty; when set, series exist per group and
    /// chart labels append the GroupLabel.
    /// </summary>
    private string lastSplitColumn = string.Empty;
    private string lastChartType = "line";
    /// <summary>
    /// Free-text chart title; blank falls back to "Analysis Chart" when drawing and is stored as
    /// null when saving.
    /// </summary>
    private string graphTitle    = string.Empty;
    /// <summary>
    /// Set by LoadSavedSearch, compared by SaveSearch, and cleared when a new search is created or
    /// the source changes.
    /// </summary>
    private int loadedSavedSearchKey = 0;   // tracks whether we overwrite vs create

    // ── Saved Searches ───────────────────────────────────────────────────────
    private string saveSearchName     = string.Empty;
    /// <summary>
    /// Busy flags for the save and delete calls; confirmingDelete is the second step of deleting
    /// and is cleared after a delete succeeds or fails.
    /// </summary>
    private bool   isSavingSearch         = false;
    private bool   isDeletingSearch       = false;
    private bool   confirmingDelete       = false;
    /// <summary>
    /// Feedback text with the class value "ok" or "err"; success messages clear themselves after
    /// three seconds.
    /// </summary>
    private string savedSearchFeedback       = string.Empty;
    private string savedSearchFeedbackClass  = string.Empty;
    /// <summary>
    /// Zero when no user is returned; it is stored as the creator of new searches and passed with
    /// the admin flag to update and delete calls.
    /// </summary>
    private int currentUserKey = 0;
    private bool currentUserIsAdmin = false;

    /// <summary>
    /// True only when the last run returned at least one point; a null result and an empty one both
    /// count as no results.
    /// </summary>
    private bool HasResults => trendResult != null && trendResult.Points.Count > 0;
    /// <summary>
    /// Pie and doughnut show one slice per group, so without a split column in the last run there
    /// is nothing to slice and RenderChart draws nothing.
    /// </summary>
    private bool PieNeedsSplit => lastChartType is "pie" or "doughnut" && string.IsNullOrEmpty(lastSplitColumn);

    // Returns the ordered list of visible legend keys (Measure, GroupLabel).
    // Only valid after trendResult is set. Used by both the template and
    // ToggleSeries to ensure their indices always match.
    private List<(string Measure, string GroupLabel)> LegendKeys =>
        trendResult?.Points
            .Select(p => (p.MeasureLabel, p.GroupLabel))
            .Distinct()
            .OrderBy(k => k.MeasureLabel)
            .ThenBy(k => k.GroupLabel)
            .ToList() ?? [];

    /// <summary>
    /// True when the last run had a split column, meaning legend entries are per (measure, group)
    /// rather than per measure.
    /// </summary>
    private bool LegendHasSplit => !string.IsNullOrEmpty(lastSplitColumn);

    /// <summary>
    /// Same ordering as LegendKeys and RenderChart's seriesKeys, so series come out in the same
    /// order as chart datasets.
    /// </summary>
    private List<(string Measure, string GroupLabel)> TableSeriesKeys =>
        trendResult?.Points
            .Select(p => (p.MeasureLabel, p.GroupLabel))
            .Distinct()
            .OrderBy(k => k.MeasureLabel)
            .ThenBy(k => k.GroupLabel)
            .ToList() ?? [];

    /// <summary>
    /// Distinct revision numbers in ascending order, the same order RenderChart uses along its X
    /// axis.
    /// </summary>
    private List<int> TableRevisionNumbers =>
        trendResult?.Points
            .Select(p => p.RevisionNumber)
            .Distinct()
            .OrderBy(n => n)
            .ToList() ?? [];

    // ── Lifecycle ─────────────────────────────────────────────────────────────
    protected override async Task OnInitializedAsync()
    {
        // The user may be null; the services then receive a null user key and currentUserKey falls
        // back to zero.
        var user = await AuthState.GetCurrentUserAsync();
        // Power users get the same treatment as admins wherever this flag is used: the dataset and
        // saved-search queries, snapshot sources and delete rights.
        currentUserIsAdmin = AuthState.IsAdmin || AuthState.IsPowerUser;
        currentUserKey = user?.UserKey ?? 0;
        datasets = await ConfigService.GetAccessibleHistoryDatasetsBulkAsync(user?.UserKey, currentUserIsAdmin);
        savedSearches = await ConfigService.GetAccessibleSavedSearchesAsync(user?.UserKey, currentUserIsAdmin);
        // Snapshots never captured are left out, since they would have no revisions to chart.
        if (currentUserIsAdmin)
            snapshotDefinitions = (await ConfigService.GetSnapshotDefinitionsAsync())
                .Where(s => s.LastCapturedAt.HasValue).ToList();
        isLoadingDatasets = false;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Chart.js is injected on the first render because JS interop calls can run only once the
        // component has rendered; the script loads asynchronously and the drawing code polls for
        // it.
        if (firstRender)
        {
            await LoadChartJs();
        }

        // Only render chart when the result is new and not currently running analysis
        if (trendResult != null && trendResult.Points.Count > 0 && !isRunning && !chartInitialised)
        {
            await RenderChart();
        }
    }

    // ── Event handlers ────────────────────────────────────────────────────────

    private async Task OnDatasetChanged(ChangeEventArgs e)
    {
        // Everything tied to the previous source is reset first, so an empty or invalid token
        // leaves a blank state rather than the old source's columns, filters and measures paired
        // with a new key.
        trendResult          = null;
        chartInitialised     = false;
        runError             = string.Empty;
        sheets               = [];
        numericColumns       = [];
        dateColumns          = [];
        allColumns           = [];
        allRevisions         = [];
        snapshotRevisions    = [];
        selectedSourceType   = "dataload";
        selectedSnapshotKey  = 0;
        selectedSnapshotCode = string.Empty;
        trendMode            = "revision";
        selectedDateColumn   = string.Empty;
        fieldDisplayNames    = new(StringComparer.OrdinalIgnoreCase);
        selectedMeasures     = [new MeasureRow()];
        activeFilters        = [];
        filterDistinctValues = [];
        openFilterIndex      = -1;
        loadedSavedSearchKey = 0;
        saveSearchName       = string.Empty;
        graphTitle           = string.Empty;
        selectedDateFrom     = null;
        selectedDateTo       = null;
        datasetHasDataPeriodDates = false;

        // The select value is a prefixed token such as "ds:12" or "ss:7"; an empty value means the
        // user cleared the selection.
        var token = e.Value?.ToString() ?? string.Empty;
        if (string.IsNullOrEmpty(token))
        {
            selectedDatasetKey = 0;
            return;
        }

        // Shows the loading state before the metadata awaits begin.
        isLoadingColumns = true;
        StateHasChanged();

        // token[3..] drops the two-letter prefix and colon, so "ss:7" parses to 7; the key must
        // also be among the loaded definitions before it is used.
        if (token.StartsWith("ss:") && int.TryParse(token[3..], out var ssKey)
            && snapshotDefinitions.Any(s => s.SnapshotKey == ssKey))
        {
            selectedSourceType  = "snapshot";
            selectedDatasetKey  = 0;
            selectedSnapshotKey = ssKey;
            await LoadSnapshotMetadata(ssKey);
        }
        else if (token.StartsWith("ds:") && int.TryParse(token[3..], out var dsKey)
            && datasets.Any(d => d.DatasetKey == dsKey))
        {
            // The key must match a dataset the user was given in OnInitializedAsync before its
            // metadata is loaded.
            selectedSourceType = "dataload";
            selectedDatasetKey = dsKey;
            await LoadDatasetMetadata(dsKey);
        }
        else
        {
            // Unknown or malformed tokens leave no source selected, with everything already reset
            // above.
            selectedDatasetKey = 0;
        }

        isLoadingColumns = false;
    }

    /// <summary>
    /// Loads the columns, display names and capture history of one snapshot, whose table name is
    /// its snapshot code; a missing definition sets runError and leaves the column lists empty.
    /// </summary>
    private async Task LoadSnapshotMetadata(int snapshotKey)
    {
        var def = await ConfigService.GetSnapshotDefinitionAsync(snapshotKey);
        if (def == null) { runError = "Snapshot definition not found."; return; }
        selectedSnapshotCode = def.SnapshotCode;

        // Columns are read from the snapshot's own table, named by the snapshot code, rather than
        // from sheet configuration.
        var cols = await DynamicDataService.GetUserDataTableColumnsAsync(def.SnapshotCode);
        allColumns = cols;

        fieldDisplayNames = new(StringComparer.OrdinalIgnoreCase);

        // Pass 1: explicit field names (FieldKey path — authoritative)
        var levelFields = await ConfigService.GetLevelFieldsAsync(def.LevelKey);
        // Only fields with a non-blank display name are mapped; the rest keep showing their raw
        // column name.
        foreach (var f in levelFields)
        {
            if (!string.IsNullOrWhiteSpace(f.DisplayName))
                fieldDisplayNames[f.FieldName] = f.DisplayName;
        }

        // Pass 2: fallback for columns not already resolved by pass 1.
        // _RollupKey_{LevelKey}   = BIGINT surrogate (displayed as "LevelName (id)")
        // _RollupLabel_{LevelKey} = human-readable label (displayed as "LevelName")
        var levels = await ConfigService.GetTemplateLevelsAsync(def.TemplateKey);
        var levelDisplayNames = levels.ToDictionary(l => l.LevelKey, l => l.DisplayName);
        // Each rollup column whose level belongs to the template gets its name from that level,
        // replacing any name set in pass 1. Example: with level 5 named "Region", "_RollupLabel_5"
        // shows "Region" and "_RollupKey_5" shows "Region (id)".
        foreach (var c in cols)
        {
            if (TryParseRollupColumn(c.ColumnName, out var lkey, out var isLabel)
                && levelDisplayNames.TryGetValue(lkey, out var levelName))
            {
                fieldDisplayNames[c.ColumnName] = isLabel ? levelName : levelName + " (id)";
            }
        }

        // The key surrogate columns are numeric but hold identifiers, so they are excluded from
        // the measure choices; label columns are kept as non-numeric anyway.
        numericColumns = cols
            .Where(c => c.DataType is "Integer" or "Decimal")
            .Where(c => !c.ColumnName.StartsWith("_RollupKey_", StringComparison.Ordinal))
            .ToList();

        // Individual snapshots have no DataPeriodDate revisions, so daily mode is unavailable
        filterDistinctValues = [];   // rebuild lazily — dataset context changed
        // With no date columns the daily check in RunAnalysis cannot pass for a snapshot, so a
        // daily mode there ends with the date-column message.
        dateColumns        = [];
        selectedDateColumn = string.Empty;
        trendMode          = "revision";
        // Capture history for the snapshot; RunAnalysis converts it into revisions on each run.
        snapshotRevisions  = await ConfigService.GetRevisionsForSnapshotAsync(snapshotKey);

        sheets = [];
        datasetHasDataPeriodDates = false;
    }

    /// <summary>
    /// Recognises the two rollup column name forms and reads the level key after the prefix; 13 and
    /// 11 are the lengths of "_RollupLabel_" and "_RollupKey_". Example: "_RollupKey_12" gives 12
    /// with isLabel false, while "_RollupKey_x" returns false.
    /// </summary>
    private static bool TryParseRollupColumn(string columnName, out int levelKey, out bool isLabel)
    {
        // Outputs are set first so they hold defaults on every false return.
        levelKey = 0; isLabel = false;
        if (columnName.StartsWith("_RollupLabel_", StringComparison.Ordinal))
        {
            isLabel = true;
            return int.TryParse(columnName[13..], out levelKey);
        }
        if (columnName.StartsWith("_RollupKey_", StringComparison.Ordinal))
        {
            isLabel = false;
            return int.TryParse(columnName[11..], out levelKey);
        }
        return false;
    }

    /// <summary>
    /// Ignores zero, unparsable values and keys not among the loaded sheets. Measures and filters
    /// are reset because their column names belong to the previous sheet.
    /// </summary>
    private async Task OnSheetChanged(ChangeEventArgs e)
    {
        if (!int.TryParse(e.Value?.ToString(), out var sheetKey) || sheetKey == 0) return;
        if (!sheets.Any(s => s.SheetKey == sheetKey)) return;
        selectedSheetKey     = sheetKey;
        selectedMeasures     = [new MeasureRow()];
        activeFilters        = [];
        filterDistinctValues = [];
        openFilterIndex      = -1;
        await LoadColumnsForSheet(sheetKey);
    }

    /// <summary>
    /// Loads sheets and revisions for a dataset and selects a starting sheet; selectedDatasetKey
    /// must already hold this key because LoadColumnsForSheet reads it.
    /// </summary>
    private async Task LoadDatasetMetadata(int datasetKey)
    {
        var sheetList = await ConfigService.GetSheetsForDatasetAsync(datasetKey);
        // Several sheet rows can share a physical table; per table only the one with the lowest
        // SheetOrder is kept, and the result is ordered by SheetOrder. Example: orders 1 and 3 on
        // table A plus 2 on table B give [A(1), B(2)].
        sheets = sheetList
            .GroupBy(s => s.PhysicalTableName)
            .Select(g => g.OrderBy(s => s.SheetOrder).First())
            .OrderBy(s => s.SheetOrder)
            .ToList();

        allRevisions = await ConfigService.GetRevisionsForDatasetAsync(datasetKey);
        // Any revision with a data period turns on the extra data-period column in the Excel
        // export.
        datasetHasDataPeriodDates = allRevisions.Any(r => r.DataPeriodDate.HasValue);

        if (sheets.Count > 0)
        {
            // Find the first sheet that actually has numeric columns to measure
            ConfigDataLoadSheet? bestSheet = null;
            // Columns are fetched sheet by sheet until one has an Integer or Decimal column; with
            // none, the first sheet is used anyway. The chosen sheet's columns are fetched again
            // by LoadColumnsForSheet.
            foreach (var s in sheets)
            {
                var cols = await ConfigService.GetColumnsForSheetAsync(s.SheetKey);
                if (cols.Any(c => c.DataType is "Integer" or "Decimal"))
                {
                    bestSheet = s;
                    break;
                }
            }

            var targetSheet = bestSheet ?? sheets[0];
            selectedSheetKey = targetSheet.SheetKey;
            await LoadColumnsForSheet(selectedSheetKey);
        }
    }

    /// <summary>
    /// Splits a sheet's columns by type and rebuilds the display-name map for its physical table;
    /// it reads selectedDatasetKey, so that must already hold the sheet's dataset.
    /// </summary>
    private async Task LoadColumnsForSheet(int sheetKey)
    {
        var cols = await ConfigService.GetColumnsForSheetAsync(sheetKey);
        numericColumns = cols
            .Where(c => c.DataType is "Integer" or "Decimal")
            .ToList();
        dateColumns = cols
            .Where(c => c.DataType == "Date")
            .ToList();

        allColumns = cols.ToList();
        filterDistinctValues = [];
        // Keeps the chosen date column if this sheet still has it, otherwise takes the first date
        // column, or empty when there is none.
        if (!dateColumns.Any(c => c.ColumnName == selectedDateColumn))
            selectedDateColumn = dateColumns.FirstOrDefault()?.ColumnName ?? string.Empty;
        // A sheet without date columns can only run in revision mode.
        if (dateColumns.Count == 0)
            trendMode = "revision";

        // Build display name map for this dataset's sheet columns
        fieldDisplayNames = new(StringComparer.OrdinalIgnoreCase);
        var sheet = sheets.FirstOrDefault(s => s.SheetKey == sheetKey);
        // Names come from every level whose table is this sheet's physical table, across all
        // templates on the dataset's data source; the first non-blank name found for a field wins,
        // so later templates don't replace it.
        if (sheet != null)
        {
            var dataset  = await ConfigService.GetDatasetAsync(selectedDatasetKey);
            if (dataset?.DataSourceKey is { } srcKey)
            {
                var allTemplates = await ConfigService.GetAllTemplatesAsync();
                foreach (var template in allTemplates.Where(t => t.DataSourceKey == dataset.DataSourceKey.Value))
                {
                    var levels = await ConfigService.GetTemplateLevelsAsync(template.TemplateKey);
                    foreach (var level in levels.Where(l => l.TableName == sheet.PhysicalTableName))
                    {
                        var fields = await ConfigService.GetLevelFieldsAsync(level.LevelKey);
                        foreach (var f in fields)
                            if (!fieldDisplayNames.ContainsKey(f.FieldName)
                                && !string.IsNullOrWhiteSpace(f.DisplayName))
                                fieldDisplayNames[f.FieldName] = f.DisplayName;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The new row has no column yet, so RunAnalysis ignores it until one is picked; any open
    /// dropdown is closed.
    /// </summary>
    private void AddFilter()
    {
        activeFilters.Add(new FilterRow());
        openFilterIndex = -1;
    }

    /// <summary>
    /// Keeps openFilterIndex on the same row after the list shifts: with row 3 open, removing row 1
    /// makes it 2, and removing the open row closes it. Then reruns when a measure is set.
    /// </summary>
    private async Task RemoveFilter(int index)
    {
        activeFilters.RemoveAt(index);
        if (openFilterIndex == index) openFilterIndex = -1;
        else if (openFilterIndex > index) openFilterIndex--;
        await ScheduleAutoRun();
    }

    /// <summary>
    /// Re-renders only when a dropdown was actually open, so calling it with none open costs
    /// nothing.
    /// </summary>
    private void CloseFilterDrop()
    {
        if (openFilterIndex >= 0)
        {
            openFilterIndex = -1;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Clicking the open row's toggle closes it; clicking another row moves the single open
    /// dropdown there.
    /// </summary>
    private void ToggleFilterDrop(int index)
    {
        openFilterIndex = openFilterIndex == index ? -1 : index;
    }

    /// <summary>
    /// Ticking values does not run anything by itself; closing the dropdown through this handler is
    /// what triggers the rerun.
    /// </summary>
    private async Task ApplyFilterAndClose()
    {
        openFilterIndex = -1;
        await ScheduleAutoRun();
    }

    /// <summary>
    /// At most one filter can split: turning one on clears the flag on all others first, and
    /// turning it off leaves none set. The split filter's column becomes lastSplitColumn on the
    /// next run.
    /// </summary>
    private async Task ToggleFilterSplit(int index)
    {
        var turningOn = !activeFilters[index].Split;
        if (turningOn)
            for (var i = 0; i < activeFilters.Count; i++)
                activeFilters[i].Split = false;
        activeFilters[index].Split = turningOn;
        await ScheduleAutoRun();
    }

    /// <summary>
    /// Picked values are cleared because they belong to the old column. Distinct values are fetched
    /// once per column and then reused from the cache, and the dropdown opens on this row when a
    /// column is set.
    /// </summary>
    private async Task OnFilterColumnChanged(int index, ChangeEventArgs e)
    {
        var col = e.Value?.ToString() ?? string.Empty;
        activeFilters[index].Column         = col;
        activeFilters[index].SelectedValues = [];
        if (!string.IsNullOrEmpty(col) && !filterDistinctValues.ContainsKey(col))
            await LoadDistinctValues(col);
        openFilterIndex = string.IsNullOrEmpty(col) ? -1 : index;
    }

    /// <summary>
    /// A checkbox reports a bool; any other value counts as unchecked. Adding skips values already
    /// present, and removing an absent value changes nothing.
    /// </summary>
    private void OnFilterCheckChanged(int index, string val, ChangeEventArgs e)
    {
        var add = e.Value is true;
        if (add)
        {
            if (!activeFilters[index].SelectedValues.Contains(val))
                activeFilters[index].SelectedValues.Add(val);
        }
        else
        {
            activeFilters[index].SelectedValues.Remove(val);
        }
    }

    /// <summary>
    /// Finds the table behind the current source and caches that column's distinct values,
    /// returning without caching when no table is known. On failure an empty list is cached, so
    /// that column is not queried again until the cache is cleared by a source or sheet change.
    /// </summary>
    private async Task LoadDistinctValues(string columnName)
    {
        string tableName;
        if (IsSnapshotSource)
        {
            if (string.IsNullOrEmpty(selectedSnapshotCode)) return;
            tableName = selectedSnapshotCode;
        }
        else
        {
            if (selectedSheetKey == 0) return;
            var sheet = sheets.FirstOrDefault(s => s.SheetKey == selectedSheetKey);
            if (sheet == null) return;
            tableName = sheet.PhysicalTableName;
        }
        try
        {
            var values = await DynamicDataService.GetDistinctColumnValuesAsync(tableName, columnName);
            filterDistinctValues[columnName] = values;
        }
        catch
        {
            filterDistinctValues[columnName] = [];
        }
    }

    /// <summary>
    /// Runs at once rather than later. It does nothing without a valid measure or while a run is in
    /// progress, so a change made during a run waits for the next change or a manual run.
    /// </summary>
    private async Task ScheduleAutoRun()
    {
        if (!HasValidMeasure || isRunning) return;
        await RunAnalysis();
    }

    /// <summary>
    /// The number of rows is capped at DynamicDataService.TrendMeasureLimit; further clicks do
    /// nothing.
    /// </summary>
    private void AddMeasure()
    {
        if (selectedMeasures.Count < DynamicDataService.TrendMeasureLimit)
            selectedMeasures.Add(new MeasureRow());
    }

    /// <summary>
    /// The last remaining row is kept so there is always one to edit.
    /// </summary>
    private void RemoveMeasure(int index)
    {
        if (selectedMeasures.Count > 1)
            selectedMeasures.RemoveAt(index);
    }

    private void OnMeasureColumnChanged(int index, ChangeEventArgs e)
    {
        selectedMeasures[index].MeasureColumn = e.Value?.ToString() ?? string.Empty;
    }

    private void OnMeasureAggChanged(int index, ChangeEventArgs e)
    {
        // A null value falls back to "Sum", the same default a new row has.
        selectedMeasures[index].Aggregation = e.Value?.ToString() ?? "Sum";
    }

    private void OnMeasureDisplayAsChanged(int index, ChangeEventArgs e)
    {
        // DisplayAs is read by RenderChart only for combo charts, where it picks bar or line per
        // measure.
        selectedMeasures[index].DisplayAs = e.Value?.ToString() ?? "line";
    }

    /// <summary>
    /// Empty or unparsable input clears that bound rather than keeping the previous one; the same
    /// holds for the upper bound below.
    /// </summary>
    private void OnDateFromChanged(ChangeEventArgs e)
        => selectedDateFrom = DateTime.TryParse(e.Value?.ToString(), out var d) ? d : null;

    private void OnDateToChanged(ChangeEventArgs e)
        => selectedDateTo = DateTime.TryParse(e.Value?.ToString(), out var d) ? d : null;

    private void ClearDateRange()
    {
        selectedDateFrom = null;
        selectedDateTo   = null;
    }

    /// <summary>
    /// "yyyy-MM-dd" is the value format HTML date inputs use; null gives an empty input.
    /// </summary>
    private static string FormatDateInput(DateTime? dt)
        => dt.HasValue ? dt.Value.ToString("yyyy-MM-dd") : string.Empty;

    /// <summary>
    /// A null value falls back to revision mode; entering a daily mode without a date column picks
    /// the first one available.
    /// </summary>
    private void OnModeChanged(ChangeEventArgs e)
    {
        trendMode = e.Value?.ToString() ?? "revision";
        if (IsDailyMode && string.IsNullOrEmpty(selectedDateColumn))
            selectedDateColumn = dateColumns.FirstOrDefault()?.ColumnName ?? string.Empty;

        // Measures that don't fold cleanly day-to-day are swapped out when the
        // analyst switches to a daily mode, so they never have to think about it.
        if (IsDailyMode)
        {
            foreach (var m in selectedMeasures)
                if (m.Aggregation is not ("Sum" or "Count"))
                    m.Aggregation = "Sum";
        }
    }

    /// <summary>Sum and Count fold cleanly day by day; Average, Min and Max become a wrong number.</summary>
    private static bool IsDailyAggregation(string aggregation)
        => aggregation is "Sum" or "Count";

    /// <summary>
    /// The value is checked only at run time, where it must be one of dateColumns for a daily mode
    /// to proceed.
    /// </summary>
    private void OnDateColumnChanged(ChangeEventArgs e)
    {
        selectedDateColumn = e.Value?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Builds query measures and filters from the rows, clears the old result, then takes the
    /// snapshot or the dataset branch; each branch either sets runError and returns, or stores a
    /// TrendResult. Every return passes through finally, so isRunning is cleared after success,
    /// refusal and failure alike.
    /// </summary>
    private async Task RunAnalysis()
    {
        // Blank rows are dropped; a measure gets a DisplayName only when its column has one in
        // fieldDisplayNames, otherwise null.
        var validMeasures = selectedMeasures
            .Where(m => !string.IsNullOrEmpty(m.MeasureColumn))
            .Select(m => new DynamicDataService.TrendMeasure
            {
                MeasureColumn = m.MeasureColumn,
                Aggregation   = m.Aggregation,
                DisplayName   = fieldDisplayNames.TryGetValue(m.MeasureColumn, out var lbl) ? lbl : null,
            })
            .ToList();

        // Example of the de-duplication below: rows Amount/Sum, Amount/Sum and Amount/Count become
        // Amount/Sum and Amount/Count, keeping first-seen order.
        if (validMeasures.Count == 0) return;

        // Deduplicate — same column + aggregation appearing twice
        validMeasures = validMeasures
            .GroupBy(m => (m.MeasureColumn, m.Aggregation))
            .Select(g => g.First())
            .ToList();

        // Pie/doughnut is one whole split into slices — a second "whole" has no
        // meaning, and the chart only ever plotted the first anyway. Keep the first
        // measure rather than let the control pretend otherwise.
        if (selectedChartType is "pie" or "doughnut" && validMeasures.Count > 1)
            validMeasures = validMeasures.Take(1).ToList();

        // Picked values are copied into new lists, so checkbox edits made during a run don't
        // change the filters of that query; a filter with a column but no picked values is still
        // passed on.
        var filters = activeFilters
            .Where(f => !string.IsNullOrEmpty(f.Column))
            .Select(f => new DynamicDataService.TrendFilter
            {
                Column         = f.Column,
                SelectedValues = [.. f.SelectedValues],
                Split          = f.Split,
            })
            .ToList();

        // The old result is cleared and a render forced before the awaits, so the previous chart
        // disappears and the running state shows; hidden indices are reset because a new result
        // renumbers its series.
        runError = string.Empty;
        trendResult = null;
        chartInitialised = false;
        hiddenSeriesIndices = [];
        isRunning = true;
        StateHasChanged();

        try
        {
            string tableName;
            if (IsSnapshotSource)
            {
                // A snapshot with no captures has nothing to chart, and First() below would throw
                // on an empty list.
                if (snapshotRevisions.Count == 0)
                {
                    runError = "This snapshot has no captures yet.";
                    return;
                }
                // Wrap snapshot revisions as ConfigDataLoadRevision so the existing query path is reused.
                // DataPeriodDate is null for snapshots — daily mode is disabled in the UI.
                allRevisions = snapshotRevisions
                    .Select(r => new ConfigDataLoadRevision { RevisionNumber = r.RevisionNumber, UploadedDate = r.CapturedAt })
                    .OrderByDescending(r => r.RevisionNumber)
                    .ToList();
                // Revisions were just sorted newest first, so First is the latest capture and Take
                // below keeps the most recent ones.
                var currentRevSnap = allRevisions.First();
                tableName  = selectedSnapshotCode;
                var latestRevisionNumberS = currentRevSnap.RevisionNumber;
                // Daily mode needs the chosen column to be one of dateColumns; otherwise the run
                // is refused rather than falling back to revision mode.
                var dailyModeS            = IsDailyMode && dateColumns.Any(c => c.ColumnName == selectedDateColumn);
                if (IsDailyMode && !dailyModeS) { runError = "Select a date column to use a daily mode."; return; }

                // Only the first split filter counts; ToggleFilterSplit lets at most one be set.
                lastSplitColumn = filters.FirstOrDefault(f => f.Split)?.Column ?? string.Empty;

                lastChartType       = selectedChartType;
                lastDailyMode       = dailyModeS;
                lastDailyCumulative = dailyModeS && trendMode == "daily-cumulative";
                lastDateColumn      = dailyModeS ? selectedDateColumn : string.Empty;

                // Daily mode shifts each row onto its date column and buckets it.
                if (dailyModeS)
                {
                    foreach (var m in validMeasures)
                        if (!IsDailyAggregation(m.Aggregation)) m.Aggregation = "Sum";

                    // Daily queries get every revision in ascending order; the revision limit and
                    // date range are not applied here.
                    var allRevsS = allRevisions.OrderBy(r => r.RevisionNumber).ToList();
                    trendResult = await DynamicDataService.GetDailyTrendDataAsync(
                        tableName, selectedDateColumn, validMeasures, filters, allRevsS,
                        currentRevSnap, cumulative: trendMode == "daily-cumulative");
                    return;
                }

                // Example: with 25 captures and a limit of 10, captures 25 down to 16 are kept; a
                // limit of zero keeps all 25.
                var lsnapRevs = selectedRevisionLimit > 0
                    ? allRevisions.Take(selectedRevisionLimit).ToList()
                    : allRevisions.ToList();
                // The range compares calendar dates only, with both ends inclusive, so a range
                // ending 31 March keeps a capture taken late that day. Snapshot revisions carry no
                // data period, so they are always tested by capture time.
                if (selectedDateFrom.HasValue || selectedDateTo.HasValue)
                    lsnapRevs = lsnapRevs.Where(r =>
                    {
                        var rDate = selectedDateFilterField == "DataPeriodDate" && r.DataPeriodDate.HasValue
                            ? r.DataPeriodDate.Value : r.UploadedDate;
                        if (selectedDateFrom.HasValue && rDate.Date < selectedDateFrom.Value.Date) return false;
                        if (selectedDateTo.HasValue   && rDate.Date > selectedDateTo.Value.Date)   return false;
                        return true;
                    }).ToList();
                lsnapRevs = lsnapRevs.OrderBy(r => r.RevisionNumber).ToList();
                // The latest capture is added back if the limit or date range removed it, so the
                // chart always shows current data; having the highest number it lands at the end
                // and the list stays ascending.
                if (!lsnapRevs.Any(r => r.RevisionNumber == latestRevisionNumberS))
                    lsnapRevs.Add(currentRevSnap);
                trendResult = await DynamicDataService.GetTrendDataAsync(
                    tableName, validMeasures, filters, lsnapRevs, currentRevSnap);
                return;
            }

            // Revisions are re-fetched on every run, so uploads made since the dataset was picked
            // are included.
            allRevisions = await ConfigService.GetRevisionsForDatasetAsync(selectedDatasetKey);
            if (!allRevisions.Any())
            {
                runError = "This dataset has no revision history to report on yet.";
                return;
            }

            // The first entry returned is taken as the current revision, and the limit below keeps
            // the first N entries of this same list.
            var currentRevision = allRevisions.First();
            var latestRevisionNumber = currentRevision.RevisionNumber;

            // The selected sheet is looked up again because sheets is replaced on source changes;
            // without it there is no physical table to query.
            var sheet = sheets.FirstOrDefault(s => s.SheetKey == selectedSheetKey);
            if (sheet == null)
            {
                runError = "The selected sheet is no longer available — please reselect it and try again.";
                return;
            }

            // Same check as the snapshot branch: the chosen date column must belong to this sheet
            // before a daily mode can run.
            var dailyMode = IsDailyMode && dateColumns.Any(c => c.ColumnName == selectedDateColumn);
            if (IsDailyMode && !dailyMode)
            {
                runError = "Select a date column to use a daily mode.";
                return;
            }

            // Captured only once every check has passed, so a refused run leaves the previous
            // run's caption and export settings unchanged.
            lastSplitColumn     = filters.FirstOrDefault(f => f.Split)?.Column ?? string.Empty;
            lastChartType       = selectedChartType;
            lastDailyMode       = dailyMode;
            lastDailyCumulative = dailyMode && trendMode == "daily-cumulative";
            lastDateColumn      = dailyMode ? selectedDateColumn : string.Empty;

            // Daily mode shifts each row onto its date column and buckets it.
            if (dailyMode)
            {
                // A mode the analyst switched away from can still sit in a measure row —
                // swap it here rather than return wrong numbers.
                foreach (var m in validMeasures)
                    if (!IsDailyAggregation(m.Aggregation)) m.Aggregation = "Sum";

                // Unlike revision mode, the whole history is passed in ascending order, with no
                // limit or date range.
                var allRevisionsDaily = allRevisions.OrderBy(r => r.RevisionNumber).ToList();
                trendResult = await DynamicDataService.GetDailyTrendDataAsync(
                    sheet.PhysicalTableName,
                    selectedDateColumn,
                    validMeasures,
                    filters,
                    allRevisionsDaily,
                    currentRevision,
                    cumulative: trendMode == "daily-cumulative");
                return;
            }

            // Zero or less keeps every revision; otherwise the first N entries of the fetched list
            // are kept.
            var limitedRevisions = selectedRevisionLimit > 0
                ? allRevisions.Take(selectedRevisionLimit).ToList()
                : allRevisions.ToList();

            // Date range filter — applied based on selectedDateFilterField
            if (selectedDateFrom.HasValue || selectedDateTo.HasValue)
            {
                limitedRevisions = limitedRevisions.Where(r =>
                {
                    var rDate = selectedDateFilterField == "DataPeriodDate" && r.DataPeriodDate.HasValue
                        ? r.DataPeriodDate.Value
                        : r.UploadedDate;
                    if (selectedDateFrom.HasValue && rDate.Date < selectedDateFrom.Value.Date) return false;
                    if (selectedDateTo.HasValue   && rDate.Date > selectedDateTo.Value.Date)   return false;
                    return true;
                }).ToList();
            }

            // Sorting before the append keeps the list ascending when the current revision has the
            // highest number.
            var allRevisionsAsc = limitedRevisions.OrderBy(r => r.RevisionNumber).ToList();

            if (!allRevisionsAsc.Any(r => r.RevisionNumber == latestRevisionNumber))
                allRevisionsAsc.Add(currentRevision);

            trendResult = await DynamicDataService.GetTrendDataAsync(
                sheet.PhysicalTableName,
                validMeasures,
                filters,
                allRevisionsAsc,
                currentRevision);
        }
        catch (Exception ex)
        {
            // Any exception ends the run with its message shown; trendResult stays null so no
            // chart is drawn.
            runError = "Analysis failed: " + ex.Message;
        }
        finally
        {
            isRunning = false;
        }
    }

    /// <summary>
    /// Saves the current controls, not the settings of the last run. Measures and filters are
    /// stored as JSON whose property names match MeasureDto and FilterDto, so LoadSavedSearch can
    /// read them back.
    /// </summary>
    private async Task SaveSearch()
    {
        if (string.IsNullOrWhiteSpace(saveSearchName)) return;
        var hasSource = IsSnapshotSource ? selectedSnapshotKey > 0 : selectedDatasetKey > 0;
        if (!hasSource) return;

        // Same rule as HasValidMeasure: rows without a column are not saved, and a search needs at
        // least one.
        var validMeasures = selectedMeasures
            .Where(m => !string.IsNullOrEmpty(m.MeasureColumn))
            .ToList();
        if (validMeasures.Count == 0) return;

        isSavingSearch = true;
        StateHasChanged();

        try
        {
            var measuresJson = System.Text.Json.JsonSerializer.Serialize(
                validMeasures.Select(m => new { MeasureColumn = m.MeasureColumn, Aggregation = m.Aggregation, DisplayAs = m.DisplayAs }));

            // Null when there are no filter rows at all; rows without a column are dropped, so
            // rows that all lack a column are saved as an empty array.
            string? filtersJson = activeFilters.Count > 0
                ? System.Text.Json.JsonSerializer.Serialize(
                    activeFilters.Where(f => !string.IsNullOrEmpty(f.Column))
                                 .Select(f => new { Column = f.Column, SelectedValues = f.SelectedValues, Split = f.Split }))
                : null;

            // The comparison fields are null because this page saves only searches whose mode is
            // "trend".
            var search = new ConfigTrendSavedSearch
            {
                SavedSearchName = saveSearchName.Trim(),
                SourceType      = IsSnapshotSource ? "snapshot" : "dataload",
                DatasetKey      = IsSnapshotSource ? (int?)null : selectedDatasetKey,
                SheetKey        = IsSnapshotSource ? (int?)null : selectedSheetKey,
                SnapshotKey     = IsSnapshotSource ? selectedSnapshotKey : (int?)null,
                AnalysisMode    = "trend",
                MeasuresJson    = measuresJson,
                FiltersJson     = filtersJson,
                RevisionLimit   = selectedRevisionLimit,
                DateFilterField = selectedDateFilterField,
                DateFrom        = selectedDateFrom,
                DateTo          = selectedDateTo,
                ChartType       = selectedChartType,
                GraphTitle      = string.IsNullOrWhiteSpace(graphTitle) ? null : graphTitle.Trim(),
                CompareByColumn      = null,
                CompareGroupByColumn = null,
                CompareRevisionNumber = null,
                CreatedByUserKey     = currentUserKey,
            };

            // If this search was loaded from an existing one AND the name hasn't changed,
            // update that record. Saving under a new name always creates a new search.
            var loadedSearch = loadedSavedSearchKey > 0
                ? savedSearches.FirstOrDefault(s => s.SavedSearchKey == loadedSavedSearchKey)
                : null;

            // The name is compared after trimming; a different name creates a new record. After a
            // create the loaded key is cleared, so saving again under the same name creates
            // another record instead of updating the one just made.
            if (loadedSearch != null && saveSearchName.Trim() == loadedSearch.SavedSearchName)
            {
                search.SavedSearchKey = loadedSavedSearchKey;
                await ConfigService.UpdateSavedSearchAsync(search, currentUserKey, currentUserIsAdmin);
                savedSearchFeedback = "Search updated.";
            }
            else
            {
                await ConfigService.CreateSavedSearchAsync(search);
                loadedSavedSearchKey = 0;
                savedSearchFeedback = "Search saved.";
            }

            // The list is reloaded so a new or renamed search appears straight away and can be
            // selected.
            var currentUser = await AuthState.GetCurrentUserAsync();
            savedSearches      = await ConfigService.GetAccessibleSavedSearchesAsync(currentUser?.UserKey, currentUserIsAdmin);
            savedSearchFeedbackClass = "ok";

            // The continuation runs outside the renderer's context, so the re-render goes back
            // through InvokeAsync; the message clears three seconds after a successful save.
            _ = Task.Delay(3000).ContinueWith(_ =>
            {
                savedSearchFeedback = string.Empty;
                InvokeAsync(StateHasChanged);
            });
        }
        catch (Exception ex)
        {
            savedSearchFeedback      = "Save failed: " + ex.Message;
            savedSearchFeedbackClass = "err";
        }
        finally
        {
            isSavingSearch = false;
        }
    }

    /// <summary>
    /// Restores a saved search and runs it. LoadDatasetMetadata picks its own default sheet; the
    /// saved sheet replaces it only if it is still among the loaded sheets, otherwise the default
    /// sheet stays and the saved column names are applied to it.
    /// </summary>
    private async Task LoadSavedSearch()
    {
        if (selectedSavedSearchKey == 0) return;

        // The search must be in the list loaded for this user; a key not found there loads
        // nothing.
        var ss = savedSearches.FirstOrDefault(s => s.SavedSearchKey == selectedSavedSearchKey);
        if (ss == null) return;

        isLoadingColumns = true;
        trendResult      = null;
        chartInitialised = false;
        runError         = string.Empty;
        StateHasChanged();

        // Load source + metadata first so filter columns exist before measures/filters are applied
        if (ss.SourceType == "snapshot" && ss.SnapshotKey.HasValue)
        {
            selectedSourceType  = "snapshot";
            selectedSnapshotKey = ss.SnapshotKey.Value;
            selectedDatasetKey  = 0;
            await LoadSnapshotMetadata(ss.SnapshotKey.Value);
        }
        else
        {
            selectedSourceType  = "dataload";
            selectedSnapshotKey = 0;
            selectedSnapshotCode = string.Empty;
            snapshotRevisions   = [];
            selectedDatasetKey  = ss.DatasetKey ?? 0;
            await LoadDatasetMetadata(selectedDatasetKey);

            if (ss.SheetKey.HasValue && sheets.Any(s => s.SheetKey == ss.SheetKey.Value))
            {
                selectedSheetKey = ss.SheetKey.Value;
                await LoadColumnsForSheet(ss.SheetKey.Value);
            }
        }

        // Now deserialize measures and filters — column names are valid for this source
        try
        {
            // Unreadable JSON or an empty list gives one blank measure row, so the load still
            // finishes and shows a usable form.
            var savedMeasures = System.Text.Json.JsonSerializer.Deserialize<List<MeasureDto>>(ss.MeasuresJson);
            selectedMeasures = savedMeasures?.Count > 0
                ? savedMeasures.Select(m => new MeasureRow
                    { MeasureColumn = m.MeasureColumn, Aggregation = m.Aggregation, DisplayAs = m.DisplayAs }).ToList()
                : [new MeasureRow()];
        }
        catch { selectedMeasures = [new MeasureRow()]; }

        activeFilters        = [];
        filterDistinctValues = [];
        if (!string.IsNullOrEmpty(ss.FiltersJson))
        {
            try
            {
                // Distinct values are fetched for each saved column so the checkbox lists are
                // ready; if anything in this block throws, all filters are discarded, including
                // rows already added.
                var savedFilters = System.Text.Json.JsonSerializer.Deserialize<List<FilterDto>>(ss.FiltersJson);
                if (savedFilters != null)
                {
                    foreach (var f in savedFilters)
                    {
                        activeFilters.Add(new FilterRow { Column = f.Column, SelectedValues = f.SelectedValues ?? [], Split = f.Split });
                        if (!string.IsNullOrEmpty(f.Column) && !filterDistinctValues.ContainsKey(f.Column))
                            await LoadDistinctValues(f.Column);
                    }
                }
            }
            catch { activeFilters = []; }
        }

        // Daily mode is not stored in a saved search, so a loaded search always runs in revision
        // mode.
        selectedRevisionLimit    = ss.RevisionLimit;
        selectedDateFilterField  = ss.DateFilterField;
        selectedDateFrom         = ss.DateFrom;
        selectedDateTo           = ss.DateTo;
        selectedChartType        = ss.ChartType;
        graphTitle               = ss.GraphTitle ?? string.Empty;
        trendMode                = "revision";
        isLoadingColumns         = false;
        // Remembering the key and name lets a later SaveSearch update this record as long as the
        // name stays unchanged.
        loadedSavedSearchKey     = ss.SavedSearchKey;
        saveSearchName           = ss.SavedSearchName;
        savedSearchFeedback      = "Loaded: " + ss.SavedSearchName;
        savedSearchFeedbackClass = "ok";

        // Clears the "Loaded" message after three seconds, with the re-render routed through
        // InvokeAsync as in SaveSearch.
        _ = Task.Delay(3000).ContinueWith(_ =>
        {
            savedSearchFeedback = string.Empty;
            InvokeAsync(StateHasChanged);
        });

        // Runs straight away with the restored settings, so the chart matches the search without a
        // manual run.
        await RunAnalysis();
    }

    /// <summary>
    /// Deletes the selected search, passing the user key and admin flag to ConfigService, then
    /// reloads the list and clears the selection. A failure shows its message and ends the
    /// confirmation step.
    /// </summary>
    private async Task ConfirmDeleteSavedSearch()
    {
        if (selectedSavedSearchKey == 0) return;
        isDeletingSearch = true;
        StateHasChanged();
        try
        {
            await ConfigService.DeleteSavedSearchAsync(selectedSavedSearchKey, currentUserKey, currentUserIsAdmin);
            var currentUser = await AuthState.GetCurrentUserAsync();
            savedSearches       = await ConfigService.GetAccessibleSavedSearchesAsync(currentUser?.UserKey, currentUserIsAdmin);
            selectedSavedSearchKey = 0;
            confirmingDelete       = false;
            savedSearchFeedback      = "Deleted.";
            savedSearchFeedbackClass = "ok";
            _ = Task.Delay(3000).ContinueWith(_ =>
            {
                savedSearchFeedback = string.Empty;
                InvokeAsync(StateHasChanged);
            });
        }
        catch (Exception ex)
        {
            savedSearchFeedback      = "Delete failed: " + ex.Message;
            savedSearchFeedbackClass = "err";
            confirmingDelete         = false;
        }
        finally
        {
            isDeletingSearch = false;
        }
    }

/// <summary>
/// The window flag stops the script tag from being added twice when the component renders again in
/// the same page; _chartJsReady is set only once the script has loaded, which is what the drawing
/// code waits for.
/// </summary>
private async Task LoadChartJs()
    {
        await JS.InvokeVoidAsync("eval", @"
            if (!window._chartJsLoaded) {
                window._chartJsLoaded = true;
                var s = document.createElement('script');
                s.src = 'lib/chart.js/dist/chart.umd.js';
                s.onload = function() { window._chartJsReady = true; };
                document.head.appendChild(s);
            }
        ");
    }

    /// <summary>
    /// Draws the last result on the canvas with id "trendChart"; table view and a pie without a
    /// split only mark the result as drawn.
    /// </summary>
    private async Task RenderChart()
    {
        if (trendResult == null || trendResult.Points.Count == 0) return;

        // XSS escaping for DB values is handled here via JsonSerializer.Serialize.
        // All datasets in one result share the same X axis.

        // Table view — data is already in trendResult, nothing to render on canvas.
        if (lastChartType == "table") { chartInitialised = true; return; }

        // Pie with no split is an invalid request — skip render.
        if (PieNeedsSplit) { chartInitialised = true; return; }

        // Distinct revision numbers, ascending, form the X axis; each series gets one value slot
        // per revision.
        var revisions = trendResult.Points
            .Select(p => p.RevisionNumber)
            .Distinct()
            .OrderBy(n => n)
            .ToList();

        // Each label is the UploadedDate of the first point carrying that revision number,
        // formatted "dd MMM yy"; First cannot fail because every number came from the points.
        var labels = revisions
            .Select(n => trendResult.Points.First(p => p.RevisionNumber == n).UploadedDate.ToString("dd MMM yy"))
            .ToList();

        // One series per (measure, group-by value) combination
        var seriesKeys = trendResult.Points
            .Select(p => (p.MeasureLabel, p.GroupLabel))
            .Distinct()
            .OrderBy(k => k.MeasureLabel)
            .ThenBy(k => k.GroupLabel)
            .ToList();

        // Fifteen colours picked by series index modulo 15, so a sixteenth series reuses the first
        // colour.
        string[] palette =
        [
            "#1E6FD9", "#E05C2A", "#2AAD6A", "#C9395A", "#A855F7",
            "#0891B2", "#D97706", "#059669", "#DC2626", "#7C3AED",
            "#0284C7", "#EA580C", "#16A34A", "#B91C1C", "#6D28D9"
        ];

        // bar-stacked-100 also sets isStacked, so those bars stack as well as being normalised.
        var isPie          = lastChartType is "pie" or "doughnut";
        var isBar          = lastChartType is "bar" or "bar-stacked" or "bar-stacked-100" or "bar-horizontal";
        var isStacked      = lastChartType is "bar-stacked" or "bar-stacked-100";
        var isStacked100   = lastChartType is "bar-stacked-100";
        var isHorizontal   = lastChartType is "bar-horizontal";
        var isArea         = lastChartType is "area";
        var isCombo        = lastChartType is "combo";

        // Combo: per-measure display type map — keyed by MeasureLabel (= "Sum of Fieldname")
        // so it matches p.MeasureLabel directly. Fallback is "line" for any unset measure.
        var comboDisplayAs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The label is rebuilt as "Aggregation of Name", using the display name when one is known,
        // so it can match p.MeasureLabel; a measure whose rebuilt label doesn't match is drawn as
        // a line.
        if (isCombo)
            foreach (var m in selectedMeasures.Where(m => !string.IsNullOrEmpty(m.MeasureColumn)))
            {
                var mLabel = fieldDisplayNames.TryGetValue(m.MeasureColumn, out var mdn)
                    ? $"{m.Aggregation} of {mdn}"
                    : $"{m.Aggregation} of {m.MeasureColumn}";
                comboDisplayAs[mLabel] = m.DisplayAs;
            }

        if (isPie)
        {
            // Pie/doughnut: one dataset, one colour per slice (GroupLabel), last revision only.
            // Slices are gated on PieNeedsSplit before rendering — GroupLabel is always present here.
            var latestRevision = revisions.Last();
            var pieValues  = new System.Text.StringBuilder();
            var pieLabels  = new System.Text.StringBuilder();
            var pieColours = new System.Text.StringBuilder();
            bool firstSlice = true;
            // Each series key becomes one slice holding its value at the latest revision; a series
            // with no point there shows 0. Labels go through JsonSerializer so quotes in group
            // values can't break the script, and values keep at most four decimals.
            for (int si = 0; si < seriesKeys.Count; si++)
            {
                var (measureLabel, groupLabel) = seriesKeys[si];
                var acc = trendResult.Points
                    .FirstOrDefault(p => p.RevisionNumber == latestRevision
                                      && p.MeasureLabel == measureLabel
                                      && p.GroupLabel   == groupLabel);
                var sliceLabel = string.IsNullOrEmpty(lastSplitColumn) ? measureLabel : groupLabel;
                var sliceVal   = acc != null ? acc.Value.ToString("0.####") : "0";
                var sliceColor = palette[si % palette.Length];
                if (!firstSlice) { pieLabels.Append(","); pieValues.Append(","); pieColours.Append(","); }
                pieLabels.Append(System.Text.Json.JsonSerializer.Serialize(sliceLabel));
                pieValues.Append(sliceVal);
                pieColours.Append($"'{sliceColor}'");
                firstSlice = false;
            }
            var pieCaption = System.Text.Json.JsonSerializer.Serialize(labels.Last() ?? "");
            // A blank title falls back to "Analysis Chart", the same fallback used for the other
            // chart types.
            var pieTitle   = string.IsNullOrWhiteSpace(graphTitle) ? "Analysis Chart" : graphTitle;
            var pieSubtitle = BuildChartCaption();

            // The script destroys any chart already on the canvas before drawing. If Chart.js
            // hasn't loaded yet it checks every 100 ms and gives up after 40 tries, about four
            // seconds, leaving the canvas empty.
            await JS.InvokeVoidAsync("eval", $@"
                (function() {{
                    function doRender() {{
                        var canvas = document.getElementById('trendChart');
                        if (!canvas) return;
                        var existing = Chart.getChart(canvas);
                        if (existing) existing.destroy();

                        var isDark      = document.documentElement.getAttribute('data-theme') === 'dark';
                        var legendColor = isDark ? '#ccd6e0' : '#333';

                        new Chart(canvas, {{
                            type: '{lastChartType}',
                            data: {{
                                labels: [{pieLabels}],
                                datasets: [{{
                                    data: [{pieValues}],
                                    backgroundColor: [{pieColours}],
                                    borderWidth: 1
                                }}]
                            }},
                            options: {{
                                responsive: true,
                                maintainAspectRatio: false,
                                plugins: {{
                                    legend: {{ display: false }},
                                    title: {{ display: true, text: {System.Text.Json.JsonSerializer.Serialize(pieTitle)}, color: legendColor, font: {{ size: 14 }} }},
                                    subtitle: {{ display: true, text: {System.Text.Json.JsonSerializer.Serialize(pieSubtitle)}, color: legendColor, font: {{ size: 12, style: 'italic' }}, padding: {{ bottom: 8 }} }},
                                    tooltip: {{
                                        callbacks: {{
                                            label: function(ctx) {{
                                                var v = ctx.parsed;
                                                return ctx.label + ': ' + v.toLocaleString(undefined, {{maximumFractionDigits: 4}});
                                            }}
                                        }}
                                    }}
                                }}
                            }}
                        }});
                    }}
                    if (window._chartJsReady) {{ doRender(); }} else {{
                        var attempts = 0;
                        var poll = setInterval(function() {{
                            attempts++;
                            if (window._chartJsReady) {{ clearInterval(poll); doRender(); }}
                            else if (attempts > 40) {{ clearInterval(poll); }}
                        }}, 100);
                    }}
                }})();
            ");
            chartInitialised = true;
            return;
        }

        // Labels are serialised as a JSON array, so quotes and other special characters in them
        // stay valid inside the script.
        var labelsJson = System.Text.Json.JsonSerializer.Serialize(labels);

        // Bar and combo charts use bar datasets; line/area use line datasets
        var chartType  = isBar | isCombo ? "bar" : "line";
        var datasetsJs = new System.Text.StringBuilder();
        // One dataset per series key, in the same order as LegendKeys, so dataset indices match
        // hiddenSeriesIndices and ToggleSeries.
        for (int si = 0; si < seriesKeys.Count; si++)
        {
            var (measureLabel, groupLabel) = seriesKeys[si];
            var color = palette[si % palette.Length];
            // Build a display label: "Measure" or "Measure — GroupLabel" when split
            var dsLabel = string.IsNullOrEmpty(lastSplitColumn)
                ? measureLabel
                : $"{measureLabel} — {groupLabel}";

            // A revision where the series has no point gets null, which Chart.js treats as a
            // missing value; spanGaps then joins the line across the gap. Values keep at most four
            // decimals.
            var dataValues = revisions.Select(rn =>
            {
                var acc = trendResult.Points.FirstOrDefault(p =>
                    p.RevisionNumber == rn &&
                    p.MeasureLabel   == measureLabel &&
                    p.GroupLabel     == groupLabel);
                return acc != null ? acc.Value.ToString("0.####") : "null";
            }).ToList();
            var dataJs = string.Join(",", dataValues);

            // Datasets are joined with commas into one array literal, so every entry after the
            // first is preceded by a comma.
            if (si > 0) datasetsJs.Append(",");

            // Combo: bar or line per measure; all other chart types: uniform
            string dsType;
            // In combo charts a measure is drawn as bars only when its row chose "bar"; every
            // other value draws a line.
            if (isCombo)
                dsType = comboDisplayAs.TryGetValue(measureLabel, out var dsDisp) && dsDisp == "bar" ? "bar" : "line";
            else
                dsType = isBar ? "bar" : "line";

            // Appending two hex digits to a six-digit colour gives CSS an alpha channel, so bars
            // are slightly translucent with a solid border.
            if (dsType == "bar")
            {
                datasetsJs.Append($@"{{
                    type: 'bar',
                    label: {System.Text.Json.JsonSerializer.Serialize(dsLabel)},
                    data: [{dataJs}],
                    backgroundColor: '{color}cc',
                    borderColor: '{color}',
                    borderWidth: 1,
                    spanGaps: true
                }}");
            }
            else
            {
                // Area charts get a stronger translucent fill, and fill is turned on only for
                // them. Daily mode hides point dots, which would crowd a dense date axis, but
                // widens the hit radius so hovering still finds a value.
                var fillColor = isArea ? $"{color}33" : $"{color}22";
                datasetsJs.Append($@"{{
                    type: 'line',
                    label: {System.Text.Json.JsonSerializer.Serialize(dsLabel)},
                    data: [{dataJs}],
                    borderColor: '{color}',
                    backgroundColor: '{fillColor}',
                    borderWidth: 2,
                    pointRadius: {(lastDailyMode ? "0" : "4")},
                    pointHoverRadius: {(lastDailyMode ? "4" : "6")},
                    pointHitRadius: {(lastDailyMode ? "8" : "4")},
                    tension: 0.3,
                    fill: {(isArea ? "true" : "false")},
                    spanGaps: true
                }}");
            }
        }

        // A blank title falls back to "Analysis Chart", as for pies.
        var title = string.IsNullOrWhiteSpace(graphTitle) ? "Analysis Chart" : graphTitle;
        var stackedJs = isStacked ? "true" : "false";
        // Horizontal bars put the value on X and the categories on Y.
        var indexAxis = isHorizontal ? "'y'" : "'x'";
        // The X axis is titled "Date" in daily mode and "Upload" otherwise; horizontal bars move
        // this title onto the Y axis and call X "Value".
        var xAxisTitle = lastDailyMode ? "Date" : "Upload";

        // Shown on the chart itself, not hidden in a tooltip, so the representation is
        // obvious the moment someone sees the chart (revision, or daily total/cumulative).
        var chartCaption = BuildChartCaption();

        // Dense daily axes show at most 16 unrotated ticks and skip the rest; horizontal bars
        // don't get this, since their dates sit on Y.
        var xTickCallback = lastDailyMode && !isHorizontal
            ? ", autoSkip: true, maxTicksLimit: 16, maxRotation: 0, minRotation: 0"
            : "";

        // 100% stacked: normalize each revision's values so they sum to 100 across all series
        var stacked100NormJs = isStacked100 ? @"
            var totals = {};
            cfg.data.datasets.forEach(function(ds) {
                ds.data.forEach(function(v, i) {
                    if (v !== null) totals[i] = (totals[i] || 0) + Math.abs(v);
                });
            });
            cfg.data.datasets.forEach(function(ds) {
                ds.data = ds.data.map(function(v, i) {
                    return (v !== null && totals[i]) ? (v / totals[i]) * 100 : null;
                });
            });" : "";

        // The 100% normalisation runs on cfg just before the chart is created. Example: values 30
        // and -10 at one revision give a total of 40 from absolute values, so they become 75 and
        // -25; a revision where every series is null stays null. Tooltips then show one decimal
        // and a percent sign.
        await JS.InvokeVoidAsync("eval", $@"
            (function() {{
                function doRender() {{
                    var canvas = document.getElementById('trendChart');
                    if (!canvas) return;

                    var existing = Chart.getChart(canvas);
                    if (existing) existing.destroy();

                    var isDark      = document.documentElement.getAttribute('data-theme') === 'dark';
                    var gridColor   = isDark ? 'rgba(255,255,255,0.08)' : 'rgba(0,0,0,0.07)';
                    var labelColor  = isDark ? '#aab4c0' : '#555';
                    var legendColor = isDark ? '#ccd6e0' : '#333';

                    var cfg = {{
                        type: '{chartType}',
                        data: {{
                            labels: {labelsJson},
                            datasets: [{datasetsJs}]
                        }},
                        options: {{
                            indexAxis: {indexAxis},
                            responsive: true,
                            maintainAspectRatio: false,
                            interaction: {{ mode: 'nearest', intersect: true }},
                            plugins: {{
                                legend: {{
                                    display: false
                                }},
                                title: {{
                                    display: true,
                                    text: {System.Text.Json.JsonSerializer.Serialize(title)},
                                    color: legendColor,
                                    font: {{ size: 14 }}
                                }},
                                subtitle: {{
                                    display: true,
                                    text: {System.Text.Json.JsonSerializer.Serialize(chartCaption)},
                                    color: labelColor,
                                    font: {{ size: 12, style: 'italic' }},
                                    padding: {{ bottom: 8 }}
                                }},
                                tooltip: {{
                                    callbacks: {{
                                        label: function(ctx) {{
                                            var v = ctx.parsed.{(isHorizontal ? "x" : "y")};
                                            if (v === null) return ctx.dataset.label + ': —';
                                            var formatted = v.toLocaleString(undefined, {{maximumFractionDigits: {(isStacked100 ? "1" : "4")}}});
                                            return ctx.dataset.label + ': ' + formatted{(isStacked100 ? " + '%'" : "")};
                                        }}
                                    }}
                                }}
                            }},
                            scales: {{
                                x: {{
                                    stacked: {stackedJs},
                                    title: {{ display: true, text: '{(isHorizontal ? "Value" : xAxisTitle)}', color: labelColor }},
                                    ticks: {{ color: labelColor{xTickCallback}{(isStacked100 && !isHorizontal ? ", callback: function(v) { return v + '%'; }" : "")} }},
                                    grid:  {{ color: gridColor }}
                                }},
                                y: {{
                                    stacked: {stackedJs},
                                    title: {{ display: true, text: '{(isHorizontal ? xAxisTitle : "Value")}', color: labelColor }},
                                    ticks: {{ color: labelColor{(isStacked100 & isHorizontal ? ", callback: function(v) { return v + '%'; }" : "")} }},
                                    grid:  {{ color: gridColor }}
                                }}
                            }}
                        }}
                    }};

                    {stacked100NormJs}

                    new Chart(canvas, cfg);
                }}

                if (window._chartJsReady) {{
                    doRender();
                }} else {{
                    var attempts = 0;
                    var poll = setInterval(function() {{
                        attempts++;
                        if (window._chartJsReady) {{
                            clearInterval(poll);
                            doRender();
                        }} else if (attempts > 40) {{
                            clearInterval(poll);
                        }}
                    }}, 100);
                }}
            }})();
        ");
        // Marked as drawn even while the script is still polling for Chart.js, so the next
        // re-render doesn't queue a second draw.
        chartInitialised = true;
    }

    /// <summary>
    /// Whole numbers get group separators and no decimals, so 1234 gives "1,234" in a culture using
    /// commas. Other values are rounded to four decimals with trailing zeros removed: 12.5 gives
    /// "12.5", and 2.00001 rounds to "2.0000", which trims to "2".
    /// </summary>
    private static string FormatValue(decimal value)
    {
        if (value == Math.Floor(value))
            return value.ToString("N0");

        return value.ToString("N4").TrimEnd('0').TrimEnd('.');
    }

    // Converts the verbose "Sum of Actual" / "Average of Budget" runtime labels to
    // a short prefix form for the legend bar, e.g. "Σ Actual" / "Avg Budget".
    // Falls back to the original string for any other label.
    private static string AggPrefix(string measureLabel)
    {
        // Matching is case-insensitive and the prefix length is cut off: "Count of Orders" gives
        // "# Orders", and a label such as "Median of X" is returned unchanged.
        if (measureLabel.StartsWith("Sum of ", StringComparison.OrdinalIgnoreCase))
            return "Σ " + measureLabel[7..];
        if (measureLabel.StartsWith("Average of ", StringComparison.OrdinalIgnoreCase))
            return "Avg " + measureLabel[11..];
        if (measureLabel.StartsWith("Min of ", StringComparison.OrdinalIgnoreCase))
            return "Min " + measureLabel[7..];
        if (measureLabel.StartsWith("Max of ", StringComparison.OrdinalIgnoreCase))
            return "Max " + measureLabel[7..];
        if (measureLabel.StartsWith("Count of ", StringComparison.OrdinalIgnoreCase))
            return "# " + measureLabel[9..];
        return measureLabel;
    }

    /// <summary>
    /// Flips the series in hiddenSeriesIndices, then sets the same dataset on the live chart by
    /// index and updates it; with no chart on the canvas only the set changes.
    /// </summary>
    private async Task ToggleSeries(int index)
    {
        if (hiddenSeriesIndices.Contains(index))
            hiddenSeriesIndices.Remove(index);
        else
            hiddenSeriesIndices.Add(index);

        await JS.InvokeVoidAsync("eval", $@"
            (function() {{
                var canvas = document.getElementById('trendChart');
                if (!canvas) return;
                var chart = Chart.getChart(canvas);
                if (!chart) return;
                var meta = chart.getDatasetMeta({index});
                meta.hidden = {(hiddenSeriesIndices.Contains(index) ? "true" : "false")};
                chart.update();
            }})();
        ");
    }

    private async Task ToggleGroup(List<int> indices)
    {
        // If every index in the group is hidden, all are shown; otherwise all are hidden. Example:
        // for indices [0, 2] with only 0 hidden, both end up hidden.
        var allHidden = indices.All(i => hiddenSeriesIndices.Contains(i));
        foreach (var i in indices)
            if (allHidden)
                hiddenSeriesIndices.Remove(i);
            else
                hiddenSeriesIndices.Add(i);

        // Builds a JS object literal of index to hidden flag, for example "0:true,2:true", applied
        // in one chart update.
        var updates = string.Join(",", indices.Select(i => $"{i}:{(hiddenSeriesIndices.Contains(i) ? "true" : "false")}"));
        await JS.InvokeVoidAsync("eval", @"
            (function() {
                var canvas = document.getElementById('trendChart');
                if (!canvas) return;
                var chart = Chart.getChart(canvas);
                if (!chart) return;
                var map = {" + updates + @"};
                for (var idx in map) {
                    chart.getDatasetMeta(parseInt(idx)).hidden = map[idx];
                }
                chart.update();
            })();
        ");
    }

    /// <summary>
    /// Writes the last result to a one-sheet workbook and sends it to the browser; nothing happens
    /// without points.
    /// </summary>
    private async Task ExportExcel()
    {
        if (trendResult == null || trendResult.Points.Count == 0) return;

        using var workbook = new XLWorkbook();
        var ws = workbook.Worksheets.Add("Workbook Trend");

        // Columns depend on the last run: daily runs get one Date column, revision runs get
        // Revision, Upload Date and, when the dataset has data periods, Data Period; the split
        // column and Measure follow, and Value comes last.
        var splitCol = lastSplitColumn;
        var headers  = new List<string>();
        if (lastDailyMode)
        {
            headers.Add("Date");
        }
        else
        {
            headers.Add("Revision");
            headers.Add("Upload Date");
            if (datasetHasDataPeriodDates) headers.Add("Data Period");
        }
        if (!string.IsNullOrEmpty(splitCol)) headers.Add(splitCol);
        headers.Add("Measure");
        // The value header names what daily points hold, a running total or a single day's total.
        headers.Add(lastDailyMode ? (lastDailyCumulative ? "Cumulative Value" : "Daily Value") : "Value");

        // Header row in row 1, bold with a fill colour; data rows start at row 2.
        for (int c = 0; c < headers.Count; c++)
        {
            var cell = ws.Cell(1, c + 1);
            cell.Value = headers[c];
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#DEEAF1");
        }

        // Rows sort by revision, then measure, then group, so each revision's values sit together.
        var sorted = trendResult.Points.OrderBy(p => p.RevisionNumber).ThenBy(p => p.MeasureLabel).ThenBy(p => p.GroupLabel).ToList();
        int row = 2;
        foreach (var p in sorted)
        {
            int col = 1;
            if (lastDailyMode)
            {
                // In daily mode the point's date is written as text, with no time of day.
                ws.Cell(row, col++).Value = p.UploadedDate.ToString("dd MMM yyyy");
            }
            else
            {
                // The upload time and data period are looked up in allRevisions, which was replaced
                // during the last run (the point's date is the data period where one is set); a
                // missing data period is shown as "—".
                var rev = allRevisions.FirstOrDefault(r => r.RevisionNumber == p.RevisionNumber);
                ws.Cell(row, col++).Value = p.RevisionNumber;
                ws.Cell(row, col++).Value = (rev?.UploadedDate ?? p.UploadedDate).ToString("dd MMM yyyy HH:mm");
                if (datasetHasDataPeriodDates)
                    ws.Cell(row, col++).Value = rev?.DataPeriodDate?.ToString("dd MMM yyyy") ?? "—";
            }
            if (!string.IsNullOrEmpty(splitCol))
                ws.Cell(row, col++).Value = p.GroupLabel;

            ws.Cell(row, col++).Value = p.MeasureLabel;
            // The value stays numeric in the cell; the format adds group separators and shows up
            // to four decimals.
            var numCell = ws.Cell(row, col);
            numCell.Value = p.Value;
            numCell.Style.NumberFormat.Format = "#,##0.####";
            row++;
        }

        // Column widths are fitted after all rows are written so the longest values are taken into
        // account.
        ws.Columns().AdjustToContents();

        // The workbook is written to memory and sent as base64 through triggerFileDownload with
        // the xlsx MIME type; the file name carries the local date of the machine running this
        // code.
        using var ms = new System.IO.MemoryStream();
        workbook.SaveAs(ms);
        var b64 = Convert.ToBase64String(ms.ToArray());
        var fileName = $"trend-graph-{DateTime.Now:yyyy-MM-dd}.xlsx";
        await JS.InvokeVoidAsync("triggerFileDownload", b64,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            fileName);
    }

    // Local DTOs — written by SaveSearch, deserialized by LoadSavedSearch
    private class MeasureDto    { public string MeasureColumn { get; set; } = string.Empty; public string Aggregation { get; set; } = "Sum"; public string DisplayAs { get; set; } = "line"; }
    /// <summary>
    /// SelectedValues is nullable so an absent or null array still deserialises; LoadSavedSearch
    /// turns it into an empty list.
    /// </summary>
    private class FilterDto     { public string Column { get; set; } = string.Empty; public List<string>? SelectedValues { get; set; } public bool Split { get; set; } }

    /// <summary>
    /// Editable measure row; new rows start as Sum drawn as a line, and OnModeChanged changes
    /// Aggregation in place on existing rows.
    /// </summary>
    private class MeasureRow
    {
        public string MeasureColumn { get; set; } = string.Empty;
        public string Aggregation   { get; set; } = "Sum";
        public string DisplayAs     { get; set; } = "line";
    }

    /// <summary>
    /// Editable filter row; an empty Column means the row is ignored, and ToggleFilterSplit keeps
    /// Split set on at most one row.
    /// </summary>
    private class FilterRow
    {
        public string       Column         { get; set; } = string.Empty;
        public List<string> SelectedValues { get; set; } = [];
        public bool         Split          { get; set; } = false;
    }

    /// <summary>
    /// Holds the same fifteen colours, in the same order, as the palette in RenderChart, so a
    /// colour chosen by series index modulo 15 is the same in both.
    /// </summary>
    private static readonly string[] LegendPalette =
    [
        "#1E6FD9", "#E05C2A", "#2AAD6A", "#C9395A", "#A855F7",
        "#0891B2", "#D97706", "#059669", "#DC2626", "#7C3AED",
        "#0284C7", "#EA580C", "#16A34A", "#B91C1C", "#6D28D9"
    ];

}
