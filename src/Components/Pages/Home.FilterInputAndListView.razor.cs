/*
 * Handles the Home page's filter inputs, client-side indicator filtering, list paging, Excel
 * export and level navigation. The input handlers update the per-level active filters (through
 * SetActiveFilter/RemoveActiveFilter or directly in levelActiveFilters). They then reload the
 * other dropdowns and refresh the tiles, in that order. Most reload paths set isLoading, render,
 * await LoadCurrentLevel(false), then clear isLoading and render again. Indicator filtering never
 * refetches: filteredRows narrows currentRows from rowAlertDots. Navigation resets expand-all,
 * breadcrumb and paging state before loading the target level.
 */
using ClosedXML.Excel;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using System.Globalization;
using System.Text;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;
using Filter = VisualNavigator.ConfigModels.ConfigLevelFilter;

namespace VisualNavigator.Components.Pages
{
	public partial class Home : ComponentBase, IDisposable
	{
		/// <summary>
		/// Debounces typing: each keystroke disposes the pending timer and starts a new 300 ms
		/// timer, so only the last value typed within 300 ms is applied. For example, typing "abc"
		/// quickly produces one update with "abc". An empty value removes the filter instead of
		/// setting it.
		/// </summary>
		private void OnFilterTextInput(Filter filter, string value)
		{
			_textDebounceTimer?.Dispose();

			_textDebounceTimer = new System.Timers.Timer(300);
			_textDebounceTimer.Elapsed += (sender, _) =>
			{
				// Elapsed fires on a thread-pool thread; the field is cleared only while it still
				// holds this handler's own timer, so a newer keystroke's timer is not disposed.
				var debounceTimer = sender as System.Timers.Timer;
				System.Threading.Interlocked.CompareExchange(ref _textDebounceTimer, null, debounceTimer);
				debounceTimer?.Dispose();
				// InvokeAsync moves the work onto the component's dispatcher, because Elapsed runs
				// off it. The returned task is discarded, so the try/catch below is the only place
				// a failure is seen.
				InvokeAsync(async () =>
				{
					try
					{
						if (string.IsNullOrEmpty(value))
							RemoveActiveFilter(filter.FilterKey);
						else
							SetActiveFilter(filter.FilterKey, new ActiveFilter
							{
								FilterKey = filter.FilterKey,
								LevelKey = filter.LevelKey,
								FieldName = filter.FieldName,
								DisplayName = filter.DisplayName,
								FilterType = filter.FilterType,
								Value = value,
								DisplayValue = value
							});

						// Recompute other dropdowns' options from the now-active filter
						// context before refreshing tiles, so the new filter's effect on
						// dropdown options is correct before the user opens anything.
						await ReloadOtherDropdownsAsync(filter.FilterKey);

						await RefreshTiles();
						StateHasChanged();
					}
					catch (Exception ex)
					{
						Logger.LogError(ex, "OnFilterTextInput debounce continuation failed for filter {FilterKey} ({FieldName})", filter.FilterKey, filter.FieldName);
					}
				});
			};
			// AutoReset false makes the timer fire once per keystroke rather than every 300 ms.
			_textDebounceTimer.AutoReset = false;
			_textDebounceTimer.Start();
		}

		private async Task OnBoolFilterToggle(Filter filter)
		{
			// Cycle: not set → true → false → not set
			var current = activeFilters.TryGetValue(filter.FilterKey, out var af) ? af.Value?.ToString() : null;
			// Value is stored as a string, so only null and exactly "true" advance the cycle; any
			// other stored value falls through to removal.
			if (current == null)
				SetActiveFilter(filter.FilterKey, new ActiveFilter
				{
					FilterKey = filter.FilterKey,
					LevelKey = filter.LevelKey,
					FieldName = filter.FieldName,
					DisplayName = filter.DisplayName,
					FilterType = filter.FilterType,
					Value = "true",
					DisplayValue = "Yes"
				});
			else if (current == "true")
				SetActiveFilter(filter.FilterKey, new ActiveFilter
				{
					FilterKey = filter.FilterKey,
					LevelKey = filter.LevelKey,
					FieldName = filter.FieldName,
					DisplayName = filter.DisplayName,
					FilterType = filter.FilterType,
					Value = "false",
					DisplayValue = "No"
				});
			else
				RemoveActiveFilter(filter.FilterKey);

			await ReloadOtherDropdownsAsync(filter.FilterKey);
			await RefreshTiles();
		}

		/// <summary>
		/// Sets the lower bound of a range filter in the current level's dictionary, using key 0
		/// when there is no current dynamic level. An existing ActiveFilter is changed in place, so
		/// its ValueTo survives. For example, From "10" with no To keeps the filter with Value
		/// "10", and the filter is dropped only when both bounds are empty.
		/// </summary>
		private async Task OnFilterFromChanged(Filter filter, string value)
		{
			var levelKey = currentDynamicLevel?.Level.LevelKey ?? 0;
			// Creates the level's dictionary on first use so the indexed read and write below
			// cannot throw.
			if (!levelActiveFilters.ContainsKey(levelKey))
				levelActiveFilters[levelKey] = [];

			if (!levelActiveFilters[levelKey].TryGetValue(filter.FilterKey, out var af))
				af = new ActiveFilter { FilterKey = filter.FilterKey, LevelKey = filter.LevelKey, FieldName = filter.FieldName, DisplayName = filter.DisplayName, FilterType = filter.FilterType };

			af.Value = string.IsNullOrEmpty(value) ? null : value;
			if (af.Value == null && af.ValueTo == null)
				RemoveActiveFilter(filter.FilterKey);
			else
				levelActiveFilters[levelKey][filter.FilterKey] = af;

			await ReloadOtherDropdownsAsync(filter.FilterKey);
			await RefreshTiles();
		}

		/// <summary>
		/// Mirror of OnFilterFromChanged for the upper bound: it changes ValueTo and keeps any
		/// existing Value.
		/// </summary>
		private async Task OnFilterToChanged(Filter filter, string value)
		{
			var levelKey = currentDynamicLevel?.Level.LevelKey ?? 0;
			if (!levelActiveFilters.ContainsKey(levelKey))
				levelActiveFilters[levelKey] = [];

			if (!levelActiveFilters[levelKey].TryGetValue(filter.FilterKey, out var af))
				af = new ActiveFilter { FilterKey = filter.FilterKey, LevelKey = filter.LevelKey, FieldName = filter.FieldName, DisplayName = filter.DisplayName, FilterType = filter.FilterType };

			af.ValueTo = string.IsNullOrEmpty(value) ? null : value;
			if (af.Value == null && af.ValueTo == null)
				RemoveActiveFilter(filter.FilterKey);
			else
				levelActiveFilters[levelKey][filter.FilterKey] = af;

			await ReloadOtherDropdownsAsync(filter.FilterKey);
			await RefreshTiles();
		}

		

		/// <summary>
		/// Empties only the current level's filters. A level with no entry is left absent, and the
		/// dropdowns are not reloaded here.
		/// </summary>
		private async Task ClearThisLevel()
		{
			var levelKey = currentDynamicLevel?.Level.LevelKey ?? 0;
			if (levelActiveFilters.ContainsKey(levelKey))
				levelActiveFilters[levelKey] = [];

			await RefreshTiles();
		}

		private async Task ClearAllLevels()
		{
			// Replaces the whole dictionary, dropping the filters of every level at once.
			levelActiveFilters = [];
			await RefreshTiles();
		}

		// ── search indicator filter ───────────────────────────────────────

		private List<(int IndicatorKey, string Color, string Label)> GetDistinctIndicatorEntries() =>
			rowAlertDots.Values
				.SelectMany(state => state.AllActiveIndicators)
				.GroupBy(ind => ind.ValueKey)
				.Select(g => g.First())
				.OrderBy(ind => ind.Item3)
				.ToList();

		/// <summary>
		/// Rebuilds the full grouped and sorted list on each call just to test for emptiness.
		/// </summary>
		private bool HasAnyIndicators() =>
			GetDistinctIndicatorEntries().Any();

		/// <summary>
		/// Only re-renders: filteredRows reads indicatorKeyFilters on each enumeration, so no data
		/// load is needed.
		/// </summary>
		private async Task OnIndicatorKeyToggled(int key)
		{
			if (indicatorKeyFilters.Contains(key))
				indicatorKeyFilters.Remove(key);
			else
				indicatorKeyFilters.Add(key);

			await InvokeAsync(StateHasChanged);
		}

		private async Task ClearIndicatorKeyFilter()
		{
			indicatorKeyFilters.Clear();
			await InvokeAsync(StateHasChanged);
		}

		private async Task ToggleIndicatorMatchMode()
		{
			// Switches filteredRows between requiring every selected key and requiring any one of
			// them.
			indicatorFilterMatchAll = !indicatorFilterMatchAll;
			await InvokeAsync(StateHasChanged);
		}

		/// <summary>
		/// Evaluated lazily on every read. With no selected keys all rows pass. Otherwise, rows
		/// without a string key or an alert-dot entry are excluded. For example, with keys {1,2}
		/// selected, a row whose active keys are {1} passes in any-mode but fails in all-mode.
		/// </summary>
		private IEnumerable<DynamicRow> filteredRows
		{
			get
			{
				if (indicatorKeyFilters.Count == 0)
					return currentRows;

				return currentRows.Where(r =>
				{
					var key = GetRowStringKey(r);
					if (key == null) return false;
					if (!rowAlertDots.TryGetValue(key, out var state)) return false;
					return indicatorFilterMatchAll
						? indicatorKeyFilters.All(k => state.ActiveIndicatorKeys.Contains(k))
						: indicatorKeyFilters.Any(k => state.ActiveIndicatorKeys.Contains(k));
				});
			}
		}


		/// <summary>
		/// The finally block clears isLoading and re-renders even when LoadCurrentLevel throws.
		/// </summary>
		private async Task RefreshTiles()
		{
			isLoading = true;
			StateHasChanged();
			try
			{
				await LoadCurrentLevel(false);
			}
			finally
			{
				isLoading = false;
				StateHasChanged();
			}
		}

		/// <summary>
		/// Zero rows still yields one page. For example, 101 rows with pageSize 50 gives ceil(2.02)
		/// = 3 pages.
		/// </summary>
		int totalPages => totalRows == 0 ? 1 : (int)Math.Ceiling(totalRows / (double)pageSize);

		/// <summary>
		/// The nudge appears only in tile mode, outside Manhattan, and when at least 50 rows are
		/// loaded.
		/// </summary>
		bool showListViewNudge => !listView
			&& !isManhattan
			&& currentRows.Count >= 50;

		private async Task ToggleListView()
		{
			listView = !listView;
			// Top bar controls are rebuilt so their state matches the new mode before the reload.
			TopBar.Controls = BuildTopBarControls();
			// Re-fetch so the switch reflects the current filters.
			currentPage = 1;
			isLoading = true;
			StateHasChanged();
			await LoadCurrentLevel(false);
			isLoading = false;
			StateHasChanged();
		}

		private async Task GoToPage(int page)
		{
			// Pages outside 1..totalPages are ignored, so a stale pager button cannot request an
			// empty page.
			if (page < 1 || page > totalPages) return;
			currentPage = page;
			isLoading = true;
			StateHasChanged();
			await LoadCurrentLevel(false);
			isLoading = false;
			StateHasChanged();
		}

		private async Task OnPageSizeChanged(ChangeEventArgs e)
		{
			// Page size changes reload the current level from row 1.
			if (int.TryParse(e.Value?.ToString(), out var size) && size > 0)
			{
				pageSize = size;
				currentPage = 1;
				isLoading = true;
				StateHasChanged();
				await LoadCurrentLevel(false);
				isLoading = false;
				StateHasChanged();
			}
		}

		// Resets the built-in list-view pager so it restarts from row 1.
		private void ResetListViewPaging()
		{
			currentPage = 1;
			// Zeroing totalRows makes totalPages read 1 until totalRows is set again.
			totalRows = 0;
		}

		// Exports the same dataset the list view is currently showing — respects level
		// filters and hierarchical context — fetching the full level regardless of which
		// page the pager is on. On failure it logs the error and surfaces a friendly
		// message in the page status area.
		private async Task ExportListViewExcel()
		{
			// Returns silently when there is no template or level to export.
			if (TemplateState.CurrentTemplate == null || currentDynamicLevel == null) return;

			// The parent row is the last breadcrumb. The parent and next levels are null at the
			// first and last level respectively.
			var parentRow = breadcrumbRows.Any() ? breadcrumbRows.Last() : null;
			var parentLevel = currentLevelIndex > 0 ? levels[currentLevelIndex - 1] : null;
			var nextLevel = currentLevelIndex < levels.Count - 1 ? levels[currentLevelIndex + 1] : null;

			try
			{
				var allRows = await DynamicDataService.GetRowsAsync(TemplateState.CurrentTemplate.TemplateKey, currentDynamicLevel, parentLevel, parentRow, activeFilters.Values.ToList(), nextLevel);
				var allMeasures = await ConfigService.GetTemplateMeasuresAsync(TemplateState.CurrentTemplate.TemplateKey);
				var allComputedFields = await ConfigService.GetAllLevelComputedFieldsForTemplateAsync(TemplateState.CurrentTemplate.TemplateKey);
				var levelMeasureVis = await ConfigService.GetLevelMeasureVisibilityDictAsync(currentDynamicLevel.Level.LevelKey);
				// Keeps measures whose source level is the current level or a deeper one and which
				// are not hidden from the list. A measure with no visibility entry is included.
				// For example, at level index 1 a measure sourced from level 0 is dropped.
				var exportMeasures = allMeasures
					.Where(m =>
					{
						var measureLevelIdx = levels.FindIndex(l => l.Level.LevelKey == m.SourceLevelKey);
						if (measureLevelIdx < 0 || measureLevelIdx < currentLevelIndex) return false;
						return !levelMeasureVis.TryGetValue(m.MeasureKey, out var vis) || vis.ShowInList;
					})
					.ToList();

				DynamicDataService.EnsureMeasuresForComputedFields(exportMeasures, currentDynamicLevel.ComputedFields, allMeasures);

				// Compute and store rolled-up measure values for every row in the export set.
				// Computed columns are expressions over the rolled-up measures, so we need these
				// populated before ApplyMeasureBasedComputedFields or those columns would come out blank.
				var measureValuesList = new List<Dictionary<string, decimal>>();
				if (allRows.Any() && exportMeasures.Any())
				{
					// Starts one rolled-up query per measure concurrently. Task.WhenAll returns
					// results in exportMeasures order, which the column loop relies on by index m.
					var tasks = exportMeasures.Select(measure =>
						DynamicDataService.GetRolledUpMeasureAsync(TemplateState.CurrentTemplate.TemplateKey, currentDynamicLevel, levels, allRows, measure, allComputedFields)).ToList();
					measureValuesList.AddRange(await Task.WhenAll(tasks));
				}
				DynamicDataService.ApplyMeasureBasedComputedFields(allRows, currentDynamicLevel.PrimaryKeyField, currentDynamicLevel.ComputedFields, exportMeasures, measureValuesList);

				var displayFields = currentDynamicLevel.ListFields;
				var primaryKeyField = currentDynamicLevel.PrimaryKeyField;
				var levelName = currentDynamicLevel.Level.DisplayName;
				// Spaces in the level name become dashes and the local date is appended, e.g.
				// "Sales Region" gives "Sales-Region-<yyyy-MM-dd>.xlsx".
				var fileName = $"{levelName.Replace(" ", "-")}-{DateTime.Now:yyyy-MM-dd}.xlsx";

				using var wb = new XLWorkbook();
				// Excel limits sheet names to 31 characters, so longer level names are cut.
				var ws = wb.Worksheets.Add(levelName.Length > 31 ? levelName[..31] : levelName);

				for (var col = 0; col < displayFields.Count; col++)
				{
					var hc = ws.Cell(1, col + 1);
					hc.Value = displayFields[col].DisplayName;
					hc.Style.Font.Bold = true;
					hc.Style.Fill.BackgroundColor = XLColor.FromHtml("#DEEAF1");
					hc.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
				}

				for (var m = 0; m < exportMeasures.Count; m++)
				{
					// Measure columns follow the display-field columns, so their index is offset
					// by displayFields.Count.
					var hc = ws.Cell(1, displayFields.Count + m + 1);
					hc.Value = exportMeasures[m].DisplayName;
					hc.Style.Font.Bold = true;
					hc.Style.Fill.BackgroundColor = XLColor.FromHtml("#DEEAF1");
					hc.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
				}

				for (var r = 0; r < allRows.Count; r++)
				{
					var row = allRows[r];
					// A missing or null primary key becomes "". That string is the key used to
					// look up each measure's value for this row.
					var rowKey = row.Fields.TryGetValue(primaryKeyField, out var pkVal) ? pkVal?.ToString() ?? "" : "";

					for (var col = 0; col < displayFields.Count; col++)
					{
						var val = row.GetString(displayFields[col].FieldName);
						var dataCell = ws.Cell(r + 2, col + 1);
						// Invariant-culture number parsing is tried before date parsing. Purely
						// numeric text such as "2024" therefore becomes a number, and "1,234.5"
						// becomes 1234.5 because NumberStyles.Any allows thousands separators.
						if (decimal.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var numVal))
						{
							dataCell.Value = numVal;
							dataCell.Style.NumberFormat.Format = "#,##0.##";
						}
						else if (DateTime.TryParse(val, out var dateVal))
						{
							dataCell.Value = dateVal;
							dataCell.Style.NumberFormat.Format = "dd MMM yyyy";
						}
						else
						{
							dataCell.Value = val;
						}
					}

					for (var m = 0; m < exportMeasures.Count; m++)
					{
						// measureValuesList is empty when there were no rows or no measures. A row
						// missing from a measure's results leaves that cell blank.
						if (m >= measureValuesList.Count) break;
						if (!measureValuesList[m].TryGetValue(rowKey, out var measureVal)) continue;
						var mc = ws.Cell(r + 2, displayFields.Count + m + 1);
						mc.Value = (double)measureVal;
						mc.Style.NumberFormat.Format = "#,##0.##";
					}
				}

				// Column widths are fitted only after every cell is written, so the widths reflect
				// the data.
				ws.Columns().AdjustToContents();

				using var ms = new MemoryStream();
				wb.SaveAs(ms);
				// The workbook is saved in memory and passed as base64 to the JS
				// triggerFileDownload function with the xlsx MIME type.
				var base64 = Convert.ToBase64String(ms.ToArray());
				await JS.InvokeVoidAsync("triggerFileDownload", base64, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "ExportListViewExcel failed for template {TemplateKey} level {LevelKey}",
					TemplateState.CurrentTemplate.TemplateKey, currentDynamicLevel.Level.LevelKey);
				detailMessage = "The export could not be generated. Please try again.";
				StateHasChanged();
			}
		}

		/// <summary>
		/// At level 0 this reloads in place, because GoToLevel(0, …) returns early when already on
		/// level 0 outside expand-all mode. From any deeper level, GoToLevel clears the breadcrumbs
		/// and loads level 0.
		/// </summary>
		void OnNavigateToTop() => InvokeAsync(async () =>
		{
			// Already on level 0 — reset state in-place without navigating away.
			if (currentLevelIndex == 0)
			{
				_expandAllActive = false;
				_expandAllParentRows = [];
				_expandAllGroupLabels = [];
				_totalChildCount = 0;
				isLoading = true;
				StateHasChanged();
				await LoadCurrentLevel(false);
				isLoading = false;
				StateHasChanged();
				return;
			}

			await GoToLevel(0, null);
		});

		private void GoToDetail(DynamicRow row)
		{
			var level = displayLevel;
			if (level == null) return;

			// A row without a primary key value cannot form a detail URL, so the click does
			// nothing.
			var pkvalue = row.Fields.TryGetValue(level.PrimaryKeyField, out var pkVal) ? pkVal : null;

			if (pkvalue == null) return;

			// Stores the level index and breadcrumbs in TemplateState before leaving the page.
			TemplateState.SaveNavigationState(currentLevelIndex, breadcrumbRows);
			Navigation.NavigateTo($"/detail/{TemplateState.CurrentTemplate!.TemplateKey}/{level.Level.LevelKey}/{pkvalue}");
		}

		private async Task ExpandAllChildren()
		{
			// The last level has no children to expand.
			if (currentLevelIndex >= levels.Count - 1) return;
			detailMessage = string.Empty;
			await HideTooltip();

			var childLevel = levels[currentLevelIndex + 1];

			// When there are too many parent rows, child counts are not queried. _totalChildCount
			// is set just above the limit to mark the overflow, and a failed count query is
			// treated the same way. For example, if the limit were 1000 and the children summed to
			// 1200, expansion stops and only a render happens.
			if (currentRows.Count > ExpandAllChildLimit)
			{
				_totalChildCount = ExpandAllChildLimit + 1;
				StateHasChanged();
				return;
			}

			try
			{
				var counts = await DynamicDataService.GetChildCountsAsync(
					TemplateState.CurrentTemplate!.TemplateKey,
					currentDynamicLevel!,
					childLevel,
					currentRows);
				_totalChildCount = counts.Values.Sum();
			}
			catch
			{
				_totalChildCount = ExpandAllChildLimit + 1;
			}

			if (_totalChildCount > ExpandAllChildLimit)
			{
				StateHasChanged();
				return;
			}

			// The flag is set before the reload so that LoadCurrentLevel can see expand-all mode.
			_expandAllActive = true;
			isLoading = true;
			StateHasChanged();
			await LoadCurrentLevel(false);
			isLoading = false;
			StateHasChanged();
		}

		/// <summary>
		/// Expand-all state is always cleared first. The early return happens only for the same
		/// level outside expand-all, so calling this on the current level leaves expand-all and
		/// reloads.
		/// </summary>
		private async Task GoToLevel(int levelIndex, DynamicRow? row)
		{
			detailMessage = string.Empty;
			var wasExpandAll = _expandAllActive;
			_expandAllActive = false;
			_expandAllParentRows = [];
			_expandAllGroupLabels = [];
			_totalChildCount = 0;
			if (levelIndex == currentLevelIndex && !wasExpandAll) return;
			await HideTooltip();
			currentLevelIndex = levelIndex;
			// Keeps one breadcrumb per level above the target; for example, going to level 1 keeps
			// only the first breadcrumb row.
			breadcrumbRows = breadcrumbRows.Take(levelIndex).ToList();
			ResetListViewPaging();
			await ClearIndicatorKeyFilter();
			isLoading = true;
			StateHasChanged();

			// The target level's filters are loaded before its rows.
			await LoadFiltersForCurrentLevel();
			await LoadCurrentLevel(false);
			isLoading = false;
			StateHasChanged();
		}
	}
}
