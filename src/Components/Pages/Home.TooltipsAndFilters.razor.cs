/*
 * Builds the pipe-delimited tooltip strings for tiles and manages the filter state for each level
 * of the Home page. Per-row lookups go through the display level's primary key field. Its value is
 * turned into a string and used as the key into rowAlertDots, rowIndicatorColors and
 * tileNoteCounts. Active filters are stored per level key in levelActiveFilters, and saved
 * preferences are loaded into, saved from and cleared out of that same dictionary. A filter change
 * updates the current level's entries, reloads the other dropdowns' options, then refreshes the
 * tiles.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages;

public partial class Home : ComponentBase, IDisposable
{
    /// <summary>
    /// Lines come out in a fixed order: title, tile fields, unused tooltip fields, measures,
    /// indicators, then alerts. "---", "LABEL:" and "IND:color:name" entries are section markers
    /// inside the joined "|" string.
    /// </summary>
    private string BuildManhattanTooltip(DynamicRow row)
    {
        var level = displayLevel;
        if (level == null) return string.Empty;
        var tooltipLines = new List<string>();

        var titleField1 = level.TileFields.FirstOrDefault(f => f.IsTitleField1);
        var titleField2 = level.TileFields.FirstOrDefault(f => f.IsTitleField2);
        // Up to two title values are joined with a space, so "Smith" and "John" give "Smith John".
        // The label comes from titleField1, so when only titleField2 exists the text before the
        // colon is empty.
        var titleParts = new[] { titleField1 != null ? row.GetDisplayString(titleField1) : null, titleField2 != null ? row.GetDisplayString(titleField2) : null };
        var titleText = string.Join(" ", titleParts.Where(s => !string.IsNullOrEmpty(s)));
        if (!string.IsNullOrEmpty(titleText))
            tooltipLines.Add($"{titleField1?.DisplayName}: {titleText}");

        // Records the field names already shown so the TooltipFields loop below skips them. A tile
        // field with an empty value is not recorded here.
        var usedFieldNames = new HashSet<string>();
        if (titleField1 != null) usedFieldNames.Add(titleField1.FieldName);
        if (titleField2 != null) usedFieldNames.Add(titleField2.FieldName);

        foreach (var field in level.TileFields.Where(f => !f.IsTitleField1 && !f.IsTitleField2))
        {
            var val = row.GetDisplayString(field);
            if (!string.IsNullOrEmpty(val))
            {
                tooltipLines.Add($"{field.DisplayName}: {val}");
                usedFieldNames.Add(field.FieldName);
            }
        }

        foreach (var field in level.TooltipFields.Where(f => !usedFieldNames.Contains(f.FieldName)))
        {
            var val = row.GetDisplayString(field);
            if (!string.IsNullOrEmpty(val))
                tooltipLines.Add($"{field.DisplayName}: {val}");
        }

        // Index i pairs each measure with its value dictionary in rowValueValuesList, so both
        // lists must stay in the same order. Zero or negative totals are left out, and N2 renders
        // 1234.5 as "1,234.50" under an en-US culture.
        for (var i = 0; i < currentValueAggregates.Count; i++)
        {
            var measure = currentValueAggregates[i];
            var vis = GetMeasureVis(measure);
            if (!vis.ShowOnTile && !vis.ShowOnTooltip) continue;
            var val = GetAggregateValue(row, rowValueValuesList[i]);
            if (val > 0) tooltipLines.Add($"{measure.DisplayName}: {val:N2}");
        }

        // Indicators come from AllActiveIndicators without the visibility filter that BuildTooltip
        // applies.
        var key = GetRowStringKey(row);
        if (key != null && rowAlertDots.TryGetValue(key, out var alert))
        {
            if (alert.AllActiveIndicators.Any())
            {
                tooltipLines.Add("---");
                tooltipLines.Add("LABEL:Indicators");
                foreach (var (_, color, name) in alert.AllActiveIndicators)
                    tooltipLines.Add($"IND:{color}:{name}");
            }

            // Keeps only details that are alerts marked ShowOnDetail and drops colours left with
            // none. For each colour, the first name is shown with a count of the rest, so three
            // red alerts give "IND:red:First (+2)". At most five colours are listed.
            var alertGroups = alert.AlertDetailsByColor
                .Select(g => (g.Color, ShowAlerts: g.Details.Where(d => d.IsAlert && d.ShowOnDetail).ToList()))
                .Where(g => g.ShowAlerts.Count > 0).ToList();
            if (alertGroups.Any())
            {
                tooltipLines.Add("---");
                tooltipLines.Add("LABEL:Alerts");
                foreach (var g in alertGroups.Take(5))
                    tooltipLines.Add($"IND:{g.Color}:{g.ShowAlerts.First().DisplayName}{(g.ShowAlerts.Count > 1 ? $" (+{g.ShowAlerts.Count - 1})" : "")}");
            }
        }

        return string.Join("|", tooltipLines);
    }

    /// <summary>
    /// Falls back to 1 when there is no current level, the row lacks the primary key, or
    /// childCounts has no entry. The raw key value is used for the lookup without converting it to
    /// a string.
    /// </summary>
    private int GetChildCount(DynamicRow row)
    {
        if (currentDynamicLevel == null) return 1;
        var key = row.Fields.TryGetValue(currentDynamicLevel.PrimaryKeyField, out var pk) ? pk : null;
        if (key == null) return 1;
        return childCounts.TryGetValue(key, out var count) ? count : 1;
    }

    /// <summary>
    /// Returns 0 for a missing level, key or entry, which the callers' "val &gt; 0" checks then
    /// treat as nothing to show.
    /// </summary>
    private decimal GetAggregateValue(DynamicRow row, Dictionary<string, decimal> valueDict)
    {
        var level = displayLevel;
        if (level == null) return 0;
        var key = row.Fields.TryGetValue(level.PrimaryKeyField, out var pk) ? pk : null;
        if (key == null) return 0;
        var keyStr = key.ToString() ?? "";
        return valueDict.TryGetValue(keyStr, out var val) ? val : 0;
    }

    /// <summary>
    /// Unlike the Manhattan variant, every tooltip field is emitted even when its value is empty.
    /// Measures need ShowOnTooltip, and indicators are limited to keys returned by
    /// GetDistinctIndicatorEntries.
    /// </summary>
    private string BuildTooltip(DynamicRow row)
    {
        if (currentDynamicLevel == null) return string.Empty;
        var tooltipLines = currentDynamicLevel.TooltipFields.Select(f => $"{f.DisplayName}: {row.GetDisplayString(f)}").ToList();
        for (var i = 0; i < currentValueAggregates.Count; i++)
        {
            var measure = currentValueAggregates[i];
            if (!GetMeasureVis(measure).ShowOnTooltip) continue;
            var val = GetAggregateValue(row, rowValueValuesList[i]);
            if (val > 0) tooltipLines.Add($"{measure.DisplayName}: {val:N2}");
        }

        var visibleKeys = GetDistinctIndicatorEntries().Select(e => e.IndicatorKey).ToHashSet();
        var indicators = GetAllActiveIndicators(row)
            .Where(i => visibleKeys.Contains(i.IndicatorKey))
            .ToList();
        if (indicators.Any())
        {
            tooltipLines.Add("---");
            tooltipLines.Add("LABEL:Indicators");
            foreach (var (_, color, name) in indicators)
                tooltipLines.Add($"IND:{color}:{name}");
        }

        var key = GetRowStringKey(row);
        if (key != null && rowAlertDots.TryGetValue(key, out var alert))
        {
            // Alerts are deduplicated by display name, keeping the first detail per name, and are
            // not capped in number.
            var alertDetails = alert.AlertDetails
                .Where(a => a.IsAlert && a.ShowOnDetail)
                .GroupBy(a => a.DisplayName)
                .Select(g => g.First())
                .ToList();
            if (alertDetails.Any())
            {
                tooltipLines.Add("---");
                tooltipLines.Add("LABEL:Alerts");
                foreach (var a in alertDetails)
                    tooltipLines.Add($"IND:{a.AlertColor}:{a.DisplayName}");
            }
        }

        // An empty string, rather than an empty join, signals that there is no tooltip.
        return tooltipLines.Any() ? string.Join("|", tooltipLines) : string.Empty;
    }

    /// <summary>
    /// Ignores the row, so every tile on the current level gets the same answer.
    /// </summary>
    private bool GetManhattanHasDetailLayout(DynamicRow row) => currentLevelHasDetailLayout;

    private int GetManhattanNoteCount(DynamicRow row)
    {
        // Rows with no key or no recorded notes count as 0.
        var key = GetRowStringKey(row);
        return key != null && tileNoteCounts.TryGetValue(key, out var count) ? count : 0;
    }

    /// <summary>
    /// Supplies the string key shared by rowAlertDots and tileNoteCounts. Returns null when there
    /// is no display level or the row has no primary key field.
    /// </summary>
    private string? GetRowStringKey(DynamicRow row)
    {
        var level = displayLevel;
        if (level == null) return null;
        var pk = row.Fields.TryGetValue(level.PrimaryKeyField, out var val) ? val : null;
        return pk?.ToString();
    }

    /// <summary>
    /// Returns AllActiveIndicators for the row, or an empty list when no level, key or alert entry
    /// exists.
    /// </summary>
    private List<(int IndicatorKey, string Color, string Name)> GetAllActiveIndicators(DynamicRow row)
    {
        var level = displayLevel;
        if (level == null) return new();
        var pk = row.Fields.TryGetValue(level.PrimaryKeyField, out var val) ? val : null;
        if (pk == null) return new();
        var keyStr = pk.ToString() ?? "";
        return rowAlertDots.TryGetValue(keyStr, out var dot) ? dot.AllActiveIndicators : new();
    }

    /// <summary>
    /// Returns null rather than a default colour when the row has no indicator colour.
    /// </summary>
    private string? GetIndicatorColor(DynamicRow row)
    {
        var level = displayLevel;
        if (level == null) return null;
        var pk = row.Fields.TryGetValue(level.PrimaryKeyField, out var val) ? val : null;
        if (pk == null) return null;
        var keyStr = pk.ToString() ?? "";
        return rowIndicatorColors.TryGetValue(keyStr, out var color) ? color : null;
    }

    /// <summary>
    /// Same lookup as GetAllActiveIndicators, but returns the ActiveIndicators list instead.
    /// </summary>
    private List<(int IndicatorKey, string Color, string Name)> GetActiveIndicators(DynamicRow row)
    {
        var level = displayLevel;
        if (level == null) return new();
        var pk = row.Fields.TryGetValue(level.PrimaryKeyField, out var val) ? val : null;
        if (pk == null) return new();
        var keyStr = pk.ToString() ?? "";
        return rowAlertDots.TryGetValue(keyStr, out var dot) ? dot.ActiveIndicators : new();
    }

    // ── Filter helpers ──────────────────────────────────────────────────────

    private Dictionary<int, ActiveFilter> activeFilters => levelActiveFilters.TryGetValue(currentDynamicLevel?.Level.LevelKey ?? 0, out var f) ? f : new();

    /// <summary>
    /// Each toggle flips its flag, and the markup decides what to show.
    /// </summary>
    private void ToggleFilterPanel() => showFilterPanel = !showFilterPanel;
    private void ToggleIndicatorPanel() => showIndicatorPanel = !showIndicatorPanel;

    /// <summary>
    /// The level key is captured before any await. After each await, the method stops if the user
    /// has moved to another level, so stale results never overwrite the new level's filters or
    /// dropdowns.
    /// </summary>
    private async Task LoadFiltersForCurrentLevel()
    {
        if (currentDynamicLevel == null) return;
        var loadingLevelKey = currentDynamicLevel.Level.LevelKey;
        var levelFilters = await ConfigService.GetLevelFiltersAsync(loadingLevelKey);
        if (currentDynamicLevel?.Level.LevelKey != loadingLevelKey) return;

        currentLevelFilters = levelFilters;
        // Resets dropdown options so values from the previous level do not linger.
        dropdownValues = new();
        if (!levelActiveFilters.ContainsKey(loadingLevelKey))
            levelActiveFilters[loadingLevelKey] = new();

        // Dropdowns load one after another, and each load sees the active filters of this level.
        foreach (var filter in currentLevelFilters.Where(f => f.FilterType == "Dropdown"))
        {
            await LoadDropdownValues(filter);
            if (currentDynamicLevel?.Level.LevelKey != loadingLevelKey) return;
        }

        // Drops active dropdown selections that are no longer among the loaded options. Dropdowns
        // with no loaded entry keep their selection. A failed load stores an empty list, so that
        // dropdown's selection is removed.
        if (levelActiveFilters.TryGetValue(loadingLevelKey, out var levelFilterDict))
        {
            var invalidKeys = levelFilterDict
                .Where(kv => kv.Value.FilterType == "Dropdown"
                    && dropdownValues.TryGetValue(kv.Key, out var values)
                    && !values.Contains(kv.Value.Value?.ToString() ?? string.Empty))
                .Select(kv => kv.Key).ToList();
            foreach (var fk in invalidKeys)
                levelFilterDict.Remove(fk);
        }
    }

    /// <summary>
    /// Distinct values are scoped by the parent level, the parent breadcrumb row and the current
    /// level's active filters. The parent row is used only when enough breadcrumbs exist: at index
    /// 2, breadcrumbRows needs at least 2 entries and [1] is used.
    /// </summary>
    private async Task LoadDropdownValues(ConfigLevelFilter filter)
    {
        if (currentDynamicLevel == null) return;
        var template = TemplateState.CurrentTemplate;
        if (template == null) return;

        var parentLevel = currentLevelIndex > 0 ? levels[currentLevelIndex - 1] : null;
        var parentRow = currentLevelIndex > 0 && breadcrumbRows.Count >= currentLevelIndex
            ? breadcrumbRows[currentLevelIndex - 1] : null;
        var activeFiltersList = activeFilters.Values.ToList();
        try
        {
            var values = await DynamicDataService.GetDistinctValuesAsync(
                template.TemplateKey, currentDynamicLevel, filter.FieldName, parentLevel, parentRow, activeFiltersList);
            dropdownValues[filter.FilterKey] = values;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "LoadDropdownValues failed for template {TemplateKey} level {LevelKey} filter {FilterKey} field {FieldName}",
                template.TemplateKey, currentDynamicLevel.Level.LevelKey, filter.FilterKey, filter.FieldName);
            // TryAdd keeps any options loaded earlier and otherwise gives the dropdown an empty
            // list.
            dropdownValues.TryAdd(filter.FilterKey, new List<string>());
            detailMessage = "Filter options could not be loaded. Please try again.";
        }
    }

    /// <summary>
    /// Every other dropdown is reloaded so its options reflect the new selection. The changed
    /// dropdown keeps its own list.
    /// </summary>
    private async Task ReloadOtherDropdownsAsync(int changedFilterKey)
    {
        var otherDropdowns = currentLevelFilters.Where(f => f.FilterType == "Dropdown" && f.FilterKey != changedFilterKey).ToList();
        foreach (var filter in otherDropdowns)
            await LoadDropdownValues(filter);
    }

    /// <summary>
    /// Saved preferences are merged into levelActiveFilters. A preference overwrites the entry with
    /// the same level and filter key, and other entries stay as they are.
    /// </summary>
    private async Task LoadSavedFilterPreferences()
    {
        var user = await AuthState.GetCurrentUserAsync();
        var template = TemplateState.CurrentTemplate;
        if (user == null || template == null) return;

        var saved = await ConfigService.GetUserFilterPreferencesAsync(user.UserKey, template.TemplateKey);
        if (!saved.Any())
        {
            hasSavedPreferences = false;
            return;
        }

        hasSavedPreferences = true;

        // Makes one config request per level, one at a time, to map each filter key to its
        // definition.
        var allLevelFilters = new Dictionary<int, ConfigLevelFilter>();
        foreach (var level in levels)
        {
            var filters = await ConfigService.GetLevelFiltersAsync(level.Level.LevelKey);
            foreach (var f in filters)
                allLevelFilters[f.FilterKey] = f;
        }

        foreach (var pref in saved)
        {
            // A preference whose filter no longer exists on any level is skipped.
            if (!allLevelFilters.TryGetValue(pref.FilterKey, out var filter)) continue;

            if (!levelActiveFilters.ContainsKey(pref.LevelKey))
                levelActiveFilters[pref.LevelKey] = new();

            // DisplayValue is set to the raw saved Value, and ValueTo is restored as saved.
            levelActiveFilters[pref.LevelKey][pref.FilterKey] = new ActiveFilter
            {
                FilterKey = pref.FilterKey,
                LevelKey = pref.LevelKey,
                FieldName = filter.FieldName,
                DisplayName = filter.DisplayName,
                FilterType = filter.FilterType,
                Value = pref.Value,
                ValueTo = pref.ValueTo,
                DisplayValue = pref.Value ?? string.Empty,
            };
        }

    }

    private async Task SaveAndCloseFilterActions()
    {
        // The actions menu is closed before the save is awaited.
        filterActionsOpen = false;
        await SaveFilterPreferences();
    }

    private async Task ClearSavedAndCloseFilterActions()
    {
        filterActionsOpen = false;
        await ClearSavedFilterPreferences();
    }

    private async Task SaveFilterPreferences()
    {
        var user = await AuthState.GetCurrentUserAsync();
        var template = TemplateState.CurrentTemplate;
        if (user == null || template == null) return;

        // Every level's filters are saved in one call. The flag stays true only if at least one
        // level has a filter, so saving all-empty filters counts as having nothing saved.
        await ConfigService.SaveUserFilterPreferencesAsync(user.UserKey, template.TemplateKey, levelActiveFilters);
        hasSavedPreferences = levelActiveFilters.Any(l => l.Value.Any());
        StateHasChanged();
    }

    private async Task ClearSavedFilterPreferences()
    {
        var user = await AuthState.GetCurrentUserAsync();
        var template = TemplateState.CurrentTemplate;
        if (user == null || template == null) return;

        await ConfigService.ClearUserFilterPreferencesAsync(user.UserKey, template.TemplateKey);
        // The in-memory filters for all levels are cleared too, and then the tiles are refreshed.
        levelActiveFilters = new();
        hasSavedPreferences = false;
        await RefreshTiles();
    }

    private void SetActiveFilter(int filterKey, ActiveFilter filter)
    {
        // Level key 0 is the fallback when no level is current, which matches the key the
        // activeFilters getter uses in that case.
        var levelKey = currentDynamicLevel?.Level.LevelKey ?? 0;
        if (!levelActiveFilters.ContainsKey(levelKey))
            levelActiveFilters[levelKey] = new();
        levelActiveFilters[levelKey][filterKey] = filter;
    }

    private void RemoveActiveFilter(int filterKey)
    {
        var levelKey = currentDynamicLevel?.Level.LevelKey ?? 0;
        if (levelActiveFilters.ContainsKey(levelKey))
            levelActiveFilters[levelKey].Remove(filterKey);
    }

    /// <summary>
    /// Returns an empty string when the filter is unset or its value is null.
    /// </summary>
    private string GetFilterValue(int filterKey) =>
        activeFilters.TryGetValue(filterKey, out var f) ? f.Value?.ToString() ?? string.Empty : string.Empty;

    private string GetFilterValueTo(int filterKey) =>
        activeFilters.TryGetValue(filterKey, out var f) ? f.ValueTo?.ToString() ?? string.Empty : string.Empty;

    /// <summary>
    /// An empty value removes the filter. Any other value replaces the previous filter with a new
    /// one that has no ValueTo. The other dropdowns are reloaded before the tiles are refreshed.
    /// </summary>
    private async Task OnFilterChanged(ConfigLevelFilter filter, string value)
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

        await ReloadOtherDropdownsAsync(filter.FilterKey);
        await RefreshTiles();
    }
}
