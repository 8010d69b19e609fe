/*
 * Lets a designer configure keyed aggregates for one template level. Each aggregate is a named
 * alert built from ordered checks that compare Field A on the current level against another field,
 * a fixed value, today, a child-level aggregate or a template measure. OnInitializedAsync loads
 * several things first: the current and ancestor levels with their fields and schema types, the
 * aggregates defined on descendant levels, the reachable measures, and the existing aggregates
 * with their checks. AddNew or EditAggregate fill the editing state, and RebuildCheckState derives
 * per-check option lists that the change handlers keep in step. SaveAggregate validates, saves the
 * aggregate, replaces its checks and report fields wholesale, and reloads the list.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages.Admin;

[Authorize(Policy = "DesignerAccess")]
[Route("/admin/templates/{TemplateKey:int}/levels/{LevelKey:int}/keyedaggregates")]
public partial class TemplateLevelKeyedAggregates : ComponentBase
{
    /// <summary>
    /// LevelKey is the level whose aggregates are edited; SaveAggregate stamps it as FieldALevelKey
    /// on every check.
    /// </summary>
    [Parameter] public int TemplateKey { get; set; }
    [Parameter] public int LevelKey { get; set; }

    /// <summary>
    /// Passed back to the analysis page by GoBack, but only when it is positive.
    /// </summary>
    [SupplyParameterFromQuery(Name = "returnExpanded")]
    public int ReturnExpanded { get; set; }

    /// <summary>
    /// Consulted only for IsDesignerReadOnly, which the four write paths check before touching
    /// ConfigService.
    /// </summary>
    [Inject] private AppAuthStateProvider AuthState { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ConfigService ConfigService { get; set; } = null!;
    [Inject] private SchemaService SchemaService { get; set; } = null!;
    [Inject] private TooltipTextService TooltipTextSvc { get; set; } = null!;

    /// <summary>
    /// Yields no markup at all when the tooltip key has no text, so columns without help text show
    /// no icon.
    /// </summary>
    private RenderFragment InfoIcon(string key) => builder =>
    {
        // Relies on EnsureLoadedAsync having run in OnInitializedAsync.
        var text = TooltipTextSvc.Get(key);
        if (string.IsNullOrEmpty(text)) return;
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "admin-th-info");
        builder.AddAttribute(2, "data-info", text);
        builder.AddContent(3, "ⓘ");
        builder.CloseElement();
    };

    /// <summary>
    /// Starts true and is cleared only as the last step of OnInitializedAsync.
    /// </summary>
    private bool isLoading = true;
    private bool showForm;
    private bool showDeleteConfirm;
    private bool isSaving;
    private string formError = string.Empty;
    private string deleteError = string.Empty;
    private string listMessage = string.Empty;

    /// <summary>
    /// Both dictionaries are keyed by index into editingChecks, not by CheckKey. Any removal shifts
    /// indexes, so the dictionaries must be rebuilt, as RemoveCheck does through RebuildCheckState.
    /// </summary>
    private Dictionary<int, List<(int LevelKey, string LevelName, List<ConfigTemplateLevelField> Fields)>> checkFieldBOptions = new();
    private Dictionary<int, List<ConditionOption>> checkConditions = new();
    private List<ConfigLevelAnalysisReportField> editingReportFields = new();
    /// <summary>
    /// Holds the picker value in "levelKey:fieldName" form and is cleared after a successful add.
    /// </summary>
    private string selectedReportFieldKey = string.Empty;
    

    private List<ConfigLevelKeyedAggregate> aggregates = new();
    /// <summary>
    /// Keyed by KeyedAggregateKey and refreshed after every save so the list can show each
    /// aggregate's checks.
    /// </summary>
    private Dictionary<int, List<ConfigLevelAnalysisCheck>> checksByAggregate = new();
    private List<ConfigTemplateLevelField> currentLevelFields = new();
    /// <summary>
    /// Holds the current and ancestor levels in ascending LevelOrder, with measure-based computed
    /// fields already removed.
    /// </summary>
    private List<(int LevelKey, string LevelName, List<ConfigTemplateLevelField> Fields)> allLevelFields = new();
    /// <summary>
    /// Maps each level's column names to SQL data types, ignoring case. It is filled only when the
    /// level has a data source, so otherwise non-computed fields categorise as "text".
    /// </summary>
    private Dictionary<int, Dictionary<string, string>> schemaTypeMaps = new();
    private ConfigLevelKeyedAggregate editingAggregate = new();
    private List<ConfigLevelAnalysisCheck> editingChecks = new();
    /// <summary>
    /// Holds every computed alias, including the measure-based ones filtered out of allLevelFields.
    /// </summary>
    private Dictionary<int, HashSet<string>> computedFieldAliasesByLevel = new();
    /// <summary>
    /// Only descendant levels that have at least one aggregate appear here.
    /// </summary>
    private List<(int LevelKey, string LevelName, List<ConfigLevelAggregate> Aggregates)> childLevelAggregates = new();
    private List<ConfigTemplateMeasure> templateMeasures = new();

    /// <summary>
    /// Returns the shared static list, so callers must not modify it.
    /// </summary>
    private List<ConditionOption> GetTodayConditions() => TodayConditions;

    private string levelName = string.Empty;
    private int dataSourceKey;

    /// <summary>
    /// Value is what gets stored in AlertCondition; Label is what the user sees.
    /// </summary>
    private record ConditionOption(string Value, string Label);

    /// <summary>
    /// These sets use the default case-sensitive comparer, so a schema type of "INT" would not
    /// match and would fall through to "text".
    /// </summary>
    private static readonly HashSet<string> NumericTypes = new() { "int", "bigint", "smallint", "tinyint", "decimal", "float", "numeric", "money", "smallmoney", "real" };
    private static readonly HashSet<string> DateTypes = new() { "date", "datetime", "datetime2", "smalldatetime", "datetimeoffset" };
    private static readonly HashSet<string> BoolTypes = new() { "bit" };

    /// <summary>
    /// Also the default list for a fresh check from AddCheck or SwitchToFieldComparisonMode, before
    /// any Field A is chosen.
    /// </summary>
    private static readonly List<ConditionOption> NumericConditions = new()
    {
        new("Value2ExceedsValue1",            "B is greater than A"),
        new("Value2MeetsOrExceedsValue1",     "B is greater than or equal to A"),
        new("Value2EqualsValue1",             "B equals A"),
        new("Value2BelowOrEqualsValue1",      "B is less than or equal to A"),
        new("Value2BelowValue1",              "B is less than A"),
    };
    private static readonly List<ConditionOption> DateConditions = new()
    {
        new("Value2AfterValue1",       "B is after A"),
        new("Value2BeforeValue1",      "B is before A"),
        new("Value2SameDayAsValue1",   "B is the same day as A"),
    };
    private static readonly List<ConditionOption> BoolConditions = new()
    {
        new("Value2EqualsValue1",    "B equals A"),
        new("Value2NotEqualsValue1", "B does not equal A"),
    };
    /// <summary>
    /// Here A is compared against the current date, so no Field B is needed.
    /// </summary>
    private static readonly List<ConditionOption> TodayConditions = new()
    {
        new("Value2AfterToday",  "A is in the future (after today)"),
        new("Value2BeforeToday", "A is overdue (before today)"),
        new("Value2IsToday",     "A is today"),
    };
    /// <summary>
    /// Reuses the numeric condition values, with labels reworded for comparing a measure against a
    /// threshold.
    /// </summary>
    private static readonly List<ConditionOption> MeasureConditions = new()
    {
        new("Value2ExceedsValue1",        "Measure exceeds threshold"),
        new("Value2MeetsOrExceedsValue1", "Measure is at or above threshold"),
        new("Value2EqualsValue1",         "Measure equals threshold"),
        new("Value2BelowOrEqualsValue1",  "Measure is at or below threshold"),
        new("Value2BelowValue1",          "Measure is below threshold"),
    };
    private static readonly List<ConditionOption> TextConditions = new()
    {
        new("Value2EqualsValue1",    "B equals A"),
        new("Value2NotEqualsValue1", "B does not equal A"),
    };

    /// <summary>
    /// The loading order matters: schema maps and computed aliases must exist before
    /// currentLevelFields and the check options can be categorised.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await TooltipTextSvc.EnsureLoadedAsync();
        var level = await ConfigService.GetTemplateLevelAsync(LevelKey);
        // If the level is not found, its name falls back to "Unknown Level" and its order to 0, so
        // only levels with LevelOrder of 0 or less count as current or parent.
        levelName = level?.DisplayName ?? "Unknown Level";
        dataSourceKey = await ConfigService.GetDataSourceKeyForLevelAsync(LevelKey);

        var allLevels = await ConfigService.GetTemplateLevelsAsync(TemplateKey);
        int currentLevelOrder = level?.LevelOrder ?? 0;
        // For example, with levels at orders 1, 2 and 3 and the current level at 2, levels 1 and 2
        // feed allLevelFields and level 3 becomes a descendant.
        var currentAndParentLevels = allLevels.Where(l => l.LevelOrder <= currentLevelOrder).OrderBy(l => l.LevelOrder).ToList();

        foreach (var lvl in currentAndParentLevels)
        {
            var fields = await ConfigService.GetLevelFieldsAsync(lvl.LevelKey);
            if (dataSourceKey > 0)
            {
                var schemaCols = await SchemaService.GetColumnsAsync(dataSourceKey, lvl.SchemaName, lvl.TableName);
                // ToDictionary throws if two column names differ only in case, because of the
                // case-insensitive comparer.
                schemaTypeMaps[lvl.LevelKey] = schemaCols.ToDictionary(c => c.ColumnName, c => c.DataType, StringComparer.OrdinalIgnoreCase);
            }

            var computedFields = await ConfigService.GetLevelComputedFieldsAsync(lvl.LevelKey);
            computedFieldAliasesByLevel[lvl.LevelKey] = computedFields
                .Select(cf => cf.FieldAlias)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Exclude measure-based computed fields from the selectable fields
            var measureBasedAliases = computedFields
                .Where(cf => cf.RequiresMeasureResolution)
                .Select(cf => cf.FieldAlias)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (measureBasedAliases.Count > 0)
            {
                // Computed fields are matched to level fields by comparing FieldAlias with
                // FieldName.
                fields = fields
                    .Where(f => !measureBasedAliases.Contains(f.FieldName))
                    .ToList();
            }

            allLevelFields.Add((lvl.LevelKey, lvl.DisplayName, fields));
        }

        // Descendant levels supply only aggregates, never individual fields.
        var descendantLevels = allLevels.Where(l => l.LevelOrder > currentLevelOrder).OrderBy(l => l.LevelOrder).ToList();
        foreach (var lvl in descendantLevels)
        {
            var aggs = await ConfigService.GetLevelAggregatesAsync(lvl.LevelKey);
            if (aggs.Any())
                childLevelAggregates.Add((lvl.LevelKey, lvl.DisplayName, aggs));
        }

        // FirstOrDefault on a tuple list returns a default tuple whose Fields is null when the
        // level is absent, hence the fallback to an empty list.
        currentLevelFields = allLevelFields.FirstOrDefault(l => l.LevelKey == LevelKey).Fields ?? new();
        templateMeasures = await ConfigService.GetTemplateMeasuresAsync(TemplateKey);
        // Only include measures whose SourceLevelKey is the current level or a
        // descendant — a measure on a level above current level is not reachable
        // from a child analysis and should not appear as an option.
        var reachableLevelKeys = descendantLevels.Select(l => l.LevelKey)
            .Append(LevelKey)
            .ToHashSet();
        // For example, a measure whose SourceLevelKey is an ancestor level is dropped here.
        templateMeasures = templateMeasures
            .Where(m => reachableLevelKeys.Contains(m.SourceLevelKey))
            .ToList();
        aggregates = await ConfigService.GetLevelKeyedAggregatesAsync(LevelKey);

        // Makes one service call per aggregate to load its checks.
        foreach (var agg in aggregates)
        {
            var checks = await ConfigService.GetAnalysisChecksAsync(agg.KeyedAggregateKey);
            checksByAggregate[agg.KeyedAggregateKey] = checks;
        }

        isLoading = false;
    }

    /// <summary>
    /// Rebuilds both per-index dictionaries from scratch. A "measure" check with no Field A is in
    /// threshold mode, so it gets no Field B options and gets the measure conditions. Every other
    /// check takes its options from Field A's category at LevelKey, with the today list replacing
    /// the conditions when its type is "today".
    /// </summary>
    private void RebuildCheckState()
    {
        checkFieldBOptions.Clear();
        checkConditions.Clear();
        for (int i = 0; i < editingChecks.Count; i++)
        {
            var check = editingChecks[i];
            if (check.FieldBType == "measure" && string.IsNullOrEmpty(check.FieldAName))
            {
                checkFieldBOptions[i] = new();
                checkConditions[i] = MeasureConditions;
            }
            else
            {
                checkFieldBOptions[i] = GetFieldBOptions(check.FieldAName, LevelKey);
                checkConditions[i] = check.FieldBType == "today"
                    ? TodayConditions
                    : GetConditionsForField(check.FieldAName, LevelKey);
            }
        }
    }

    // Switches a check into measure-threshold mode — clears Field A state, sets MeasureKey as the subject.
    // Threshold defaults to 0 (alert when measure exceeds zero).
    private void SwitchToMeasureThresholdMode(int idx)
    {
        editingChecks[idx].FieldBType = "measure";
        editingChecks[idx].FieldAName = string.Empty;
        editingChecks[idx].FieldBName = string.Empty;
        editingChecks[idx].FieldBLevelKey = 0;
        editingChecks[idx].FixedValue = "0";
        // MeasureKey is cleared so the user must pick a measure again; SaveAggregate rejects the
        // check until one is chosen.
        editingChecks[idx].MeasureKey = null;
        editingChecks[idx].AlertCondition = MeasureConditions.First().Value;
        checkFieldBOptions[idx] = new();
        checkConditions[idx] = MeasureConditions;
    }

    /// <summary>
    /// Resets a check to plain field comparison with an empty Field A. The numeric conditions stand
    /// in until OnCheckFieldAChanged replaces them with the chosen field's category.
    /// </summary>
    private void SwitchToFieldComparisonMode(int idx)
    {
        editingChecks[idx].FieldBType = "field";
        editingChecks[idx].FieldAName = string.Empty;
        editingChecks[idx].FieldBName = string.Empty;
        editingChecks[idx].FieldBLevelKey = 0;
        editingChecks[idx].FixedValue = null;
        editingChecks[idx].MeasureKey = null;
        editingChecks[idx].AlertCondition = NumericConditions.First().Value;
        checkFieldBOptions[idx] = new();
        checkConditions[idx] = NumericConditions;
    }

    private void AddNew()
    {
        // Priority and AggregateOrder take the current maximum plus one, so existing orders 1, 2
        // and 5 give 6, and an empty list gives 1.
        editingAggregate = new ConfigLevelKeyedAggregate
        {
            LevelKey = LevelKey,
            AlertColor = "#cc0000",
            AlertIfAnyFail = true,
            Priority = aggregates.Any() ? aggregates.Max(a => a.Priority) + 1 : 1,
            ShowAlertDot = true,
            ShowOkDot = false,
            ShowOnDetail = true,
            AggregateOrder = aggregates.Any() ? aggregates.Max(a => a.AggregateOrder) + 1 : 1
        };
        // A new aggregate starts with one blank check, and key 0 marks it as unsaved.
        editingChecks = new List<ConfigLevelAnalysisCheck>
        {
            new() { KeyedAggregateKey = 0, CheckOrder = 1 }
        };
        editingReportFields = new List<ConfigLevelAnalysisReportField>();
        RebuildCheckState();
        formError = string.Empty;
        showForm = true;
    }

    private async Task EditAggregate(ConfigLevelKeyedAggregate agg)
    {
        // Copies into a new object so that form edits do not change the list item before saving.
        editingAggregate = new ConfigLevelKeyedAggregate
        {
            KeyedAggregateKey = agg.KeyedAggregateKey,
            LevelKey = agg.LevelKey,
            DisplayName = agg.DisplayName,
            AlertColor = agg.AlertColor,
            AlertIfAnyFail = agg.AlertIfAnyFail,
            Priority = agg.Priority,
            ShowAlertDot = agg.ShowAlertDot,
            ShowOkDot = agg.ShowOkDot,
            ShowOnDetail = agg.ShowOnDetail,
            AggregateOrder = agg.AggregateOrder
        };

        // Re-reads the checks from the service rather than reusing checksByAggregate.
        var checks = await ConfigService.GetAnalysisChecksAsync(agg.KeyedAggregateKey);
        editingChecks = checks.Any() ? checks.Select(c => new ConfigLevelAnalysisCheck
        {
            CheckKey = c.CheckKey,
            KeyedAggregateKey = c.KeyedAggregateKey,
            FieldAName = c.FieldAName,
            FieldALevelKey = c.FieldALevelKey,
            FieldBName = c.FieldBType == "field" ? $"{c.FieldBLevelKey}:{c.FieldBName}" : c.FieldBName,
            FieldBLevelKey = c.FieldBLevelKey,
            AlertCondition = c.AlertCondition,
            CheckOrder = c.CheckOrder,
            FieldBType = c.FieldBType,
            FixedValue = c.FixedValue,
            AggregateSourceLevelKey = c.AggregateSourceLevelKey,
            AggregateConfigKey = c.AggregateConfigKey,
            ThresholdPercent = c.ThresholdPercent,
            MeasureKey = c.MeasureKey
        }).ToList() : new() { new() { KeyedAggregateKey = agg.KeyedAggregateKey, CheckOrder = 1 } };

        RebuildCheckState();

        editingReportFields = await ConfigService.GetAnalysisReportFieldsAsync(agg.KeyedAggregateKey);
        formError = string.Empty;
        showForm = true;
    }

    private void OnAlertTriggerChanged(ChangeEventArgs e)
    {
        // Only the literal "false" turns AlertIfAnyFail off; any other value, including null,
        // turns it on.
        editingAggregate.AlertIfAnyFail = e.Value?.ToString() != "false";
    }

    private void OnReportFieldSelected(ChangeEventArgs e)
    {
        selectedReportFieldKey = e.Value?.ToString() ?? string.Empty;
    }

    private void AddReportFieldFromSelection()
    {
        if (!string.IsNullOrEmpty(selectedReportFieldKey))
            AddReportFieldFromKey(selectedReportFieldKey);
    }

    /// <summary>
    /// Accepts "levelKey:fieldName" and splits only at the first colon, so "3:A:B" gives level 3
    /// and field "A:B". The field must exist in allLevelFields, and a pair already in the list is
    /// silently ignored.
    /// </summary>
    private void AddReportFieldFromKey(string val)
    {
        if (string.IsNullOrEmpty(val)) return;
        var parts = val.Split(':', 2);
        if (parts.Length != 2 || !int.TryParse(parts[0], out var lvlKey)) return;
        var fieldName = parts[1];

        var levelEntry = allLevelFields.FirstOrDefault(l => l.LevelKey == lvlKey);
        // Fields is null when the level was not found, because FirstOrDefault returns a default
        // tuple.
        var fieldDef = levelEntry.Fields?.FirstOrDefault(f => f.FieldName == fieldName);
        if (fieldDef == null) return;

        if (editingReportFields.Any(r => r.LevelKey == lvlKey && r.FieldName == fieldName)) return;

        editingReportFields.Add(new ConfigLevelAnalysisReportField
        {
            LevelKey = lvlKey,
            FieldName = fieldName,
            DisplayName = string.IsNullOrEmpty(fieldDef.DisplayName) ? fieldDef.FieldName : fieldDef.DisplayName
        });
        // The selection is cleared only when a field was actually added.
        selectedReportFieldKey = string.Empty;
    }

    private void RemoveReportField(int index)
    {
        if (index >= 0 && index < editingReportFields.Count)
            editingReportFields.RemoveAt(index);
    }

    /// <summary>
    /// Returns an empty string when the level is unknown, because the default tuple's LevelName is
    /// null.
    /// </summary>
    private string GetLevelNameForKey(int levelKey)
        => allLevelFields.FirstOrDefault(l => l.LevelKey == levelKey).LevelName ?? string.Empty;

    /// <summary>
    /// Choosing Field A always places it on the current level and forces type "field", which leaves
    /// measure-threshold or today mode. The condition defaults to the first option for the field's
    /// category, or empty if there is none.
    /// </summary>
    private void OnCheckFieldAChanged(int idx, ChangeEventArgs e)
    {
        editingChecks[idx].FieldAName = e.Value?.ToString() ?? string.Empty;
        editingChecks[idx].FieldALevelKey = LevelKey;
        editingChecks[idx].FieldBName = string.Empty;
        editingChecks[idx].FieldBLevelKey = 0;
        editingChecks[idx].FixedValue = null;
        editingChecks[idx].FieldBType = "field";

        var conditions = GetConditionsForField(editingChecks[idx].FieldAName, LevelKey);
        editingChecks[idx].AlertCondition = conditions.FirstOrDefault()?.Value ?? string.Empty;

        checkFieldBOptions[idx] = GetFieldBOptions(editingChecks[idx].FieldAName, LevelKey);
        checkConditions[idx] = conditions;
    }

    /// <summary>
    /// Keeps Field A and clears the Field B values. Every type except "today", "measure" included,
    /// takes its conditions from Field A's category.
    /// </summary>
    private void OnFieldBTypeChanged(int idx, string type)
    {
        editingChecks[idx].FieldBType = type;
        editingChecks[idx].FieldBName = string.Empty;
        editingChecks[idx].FieldBLevelKey = 0;
        editingChecks[idx].FixedValue = null;

        if (type == "today")
        {
            var todayConditions = GetTodayConditions();
            checkConditions[idx] = todayConditions;
            editingChecks[idx].AlertCondition = todayConditions.FirstOrDefault()?.Value ?? string.Empty;
        }
        else
        {
            checkConditions[idx] = GetConditionsForField(editingChecks[idx].FieldAName, LevelKey);
            editingChecks[idx].AlertCondition = checkConditions[idx].FirstOrDefault()?.Value ?? string.Empty;
        }
    }

    private void OnFixedValueChanged(int idx, ChangeEventArgs e)
    {
        editingChecks[idx].FixedValue = e.Value?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// FieldBLevelKey changes only when the value has a colon and an integer prefix; a plain name
    /// leaves the previous level key in place. FieldBName keeps the encoded form until
    /// SaveAggregate decodes it.
    /// </summary>
    private void OnCheckFieldBChanged(int idx, ChangeEventArgs e)
    {
        var val = e.Value?.ToString() ?? string.Empty;
        // Value is either a plain field name (same-level) or "levelKey:fieldName" (cross-level)
        editingChecks[idx].FieldBName = val;
        if (!string.IsNullOrEmpty(val) && val.Contains(':'))
        {
            var parts = val.Split(':', 2);
            if (int.TryParse(parts[0], out var lk))
                editingChecks[idx].FieldBLevelKey = lk;
        }
    }

    private void OnConditionChanged(int idx, ChangeEventArgs e)
    {
        editingChecks[idx].AlertCondition = e.Value?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// The new index equals the old count, which keeps the per-index dictionaries aligned. For
    /// example, with two checks the new one sits at index 2 with CheckOrder 3.
    /// </summary>
    private void AddCheck()
    {
        var newOrder = editingChecks.Count;
        editingChecks.Add(new ConfigLevelAnalysisCheck
        {
            KeyedAggregateKey = editingAggregate.KeyedAggregateKey,
            CheckOrder = newOrder + 1
        });
        checkFieldBOptions[newOrder] = new();
        checkConditions[newOrder] = NumericConditions;
    }

    private void RemoveCheck(int index)
    {
        // At least one check always remains.
        if (editingChecks.Count <= 1) return;
        editingChecks.RemoveAt(index);
        RebuildCheckState();
    }

    /// <summary>
    /// Validation stops at the first failing rule, sets formError and saves nothing.
    /// </summary>
    private async Task SaveAggregate()
    {
        if (AuthState.IsDesignerReadOnly)
        {
            formError = "Read-only mode is enabled — changes cannot be saved.";
            return;
        }

        if (string.IsNullOrWhiteSpace(editingAggregate.DisplayName))
        {
            formError = "Please enter a display name.";
            return;
        }

        foreach (var check in editingChecks)
        {
            // Threshold mode is exactly a "measure" type with an empty Field A.
            bool isMeasureThresholdCheck = check.FieldBType == "measure" && string.IsNullOrEmpty(check.FieldAName);

            if (!isMeasureThresholdCheck && string.IsNullOrWhiteSpace(check.FieldAName))
            {
                formError = "Please select Field A for all checks.";
                return;
            }
            if (check.FieldBType == "field" && string.IsNullOrWhiteSpace(check.FieldBName))
            {
                formError = "Please select Field B for all checks.";
                return;
            }
            if (check.FieldBType == "fixed" && string.IsNullOrWhiteSpace(check.FixedValue))
            {
                formError = "Please enter a fixed value for all checks.";
                return;
            }
            // Every "measure" check needs a MeasureKey, whether in threshold mode or comparing
            // Field A against a measure.
            if (check.FieldBType == "measure")
            {
                if (!check.MeasureKey.HasValue)
                {
                    formError = "Please select a template measure for all checks.";
                    return;
                }
            }
            if (isMeasureThresholdCheck && string.IsNullOrWhiteSpace(check.FixedValue))
            {
                formError = "Please enter a threshold value for measure checks.";
                return;
            }
        }

        isSaving = true;
        formError = string.Empty;

        // The aggregate is saved first, and the checks and report fields are then replaced under
        // editingAggregate.KeyedAggregateKey.
        await ConfigService.SaveLevelKeyedAggregateAsync(editingAggregate);

        var checksToSave = editingChecks.Select(c =>
        {
            var fieldBName = c.FieldBName;
            var fieldBLevelKey = c.FieldBLevelKey;

            // Decodes the picker form, so "7:DueDate" becomes level 7 and name "DueDate". A
            // non-integer prefix leaves the value unchanged.
            if (c.FieldBType == "field" && !string.IsNullOrEmpty(fieldBName) && fieldBName.Contains(':'))
            {
                var parts = fieldBName.Split(':', 2);
                if (int.TryParse(parts[0], out var lk))
                {
                    fieldBLevelKey = lk;
                    fieldBName = parts[1];
                }
            }
            else if (c.FieldBType == "aggregate")
            {
                fieldBName = string.Empty;
                fieldBLevelKey = 0;
            }
            else if (c.FieldBType != "field")
            {
                fieldBName = string.Empty;
                fieldBLevelKey = 0;
            }

            return new ConfigLevelAnalysisCheck
        {
            CheckKey = c.CheckKey,
            KeyedAggregateKey = editingAggregate.KeyedAggregateKey,
            FieldAName = c.FieldAName,
            FieldALevelKey = LevelKey,
            FieldBName = fieldBName,
            FieldBLevelKey = fieldBLevelKey == 0 && c.FieldBType == "field" ? LevelKey : fieldBLevelKey,
            AlertCondition = c.AlertCondition,
            CheckOrder = c.CheckOrder,
            FieldBType = c.FieldBType,
            FixedValue = c.FixedValue,
            AggregateSourceLevelKey = c.FieldBType == "aggregate" ? c.AggregateSourceLevelKey : null,
            AggregateConfigKey = c.FieldBType == "aggregate" ? c.AggregateConfigKey : null,
            ThresholdPercent = c.FieldBType == "aggregate" ? c.ThresholdPercent : null,
            MeasureKey = c.FieldBType == "measure" ? c.MeasureKey : null
        };
        }).ToList();

        // Replaces the stored checks and report fields as whole sets rather than merging them.
        await ConfigService.ReplaceAnalysisChecksAsync(editingAggregate.KeyedAggregateKey, checksToSave);
        await ConfigService.ReplaceAnalysisReportFieldsAsync(editingAggregate.KeyedAggregateKey, editingReportFields);
        // Reloads the list and re-fetches the checks for each aggregate so that the list display
        // matches storage.
        aggregates = await ConfigService.GetLevelKeyedAggregatesAsync(LevelKey);
        foreach (var agg in aggregates)
        {
            checksByAggregate[agg.KeyedAggregateKey] = await ConfigService.GetAnalysisChecksAsync(agg.KeyedAggregateKey);
        }
        isSaving = false;
        showForm = false;
    }

    /// <summary>
    /// DeleteAggregate sets this and ConfirmDelete consumes it; it is not cleared afterwards.
    /// </summary>
    private ConfigLevelKeyedAggregate? deletingAggregate;

    /// <summary>
    /// Only stages the deletion and opens the confirmation; nothing is written here.
    /// </summary>
    private void DeleteAggregate(ConfigLevelKeyedAggregate agg)
    {
        deletingAggregate = agg;
        deleteError = string.Empty;
        showDeleteConfirm = true;
    }

    private async Task ConfirmDelete()
    {
        if (AuthState.IsDesignerReadOnly)
        {
            deleteError = "Read-only mode is enabled — changes cannot be saved.";
            return;
        }

        if (deletingAggregate != null)
        {
            // Empties the aggregate's checks before deleting the aggregate itself.
            await ConfigService.ReplaceAnalysisChecksAsync(deletingAggregate.KeyedAggregateKey, new List<ConfigLevelAnalysisCheck>());
            await ConfigService.DeleteLevelKeyedAggregateAsync(deletingAggregate.KeyedAggregateKey);
            aggregates = await ConfigService.GetLevelKeyedAggregatesAsync(LevelKey);
            checksByAggregate.Remove(deletingAggregate.KeyedAggregateKey);
        }
        showDeleteConfirm = false;
    }

    private async Task MoveUp(ConfigLevelKeyedAggregate agg)
    {
        if (AuthState.IsDesignerReadOnly)
        {
            listMessage = "Read-only mode is enabled — changes cannot be saved.";
            return;
        }

        listMessage = string.Empty;
        // The move swaps AggregateOrder with the nearest neighbour whose order is lower, so gaps
        // in the order sequence do not stop the move. The template disables ▲ at order 1 and ▼
        // at order == count.
        var above = aggregates.Where(a => a.AggregateOrder < agg.AggregateOrder).OrderByDescending(a => a.AggregateOrder).FirstOrDefault();
        // Null when the aggregate already has the lowest order, in which case nothing changes.
        if (above == null) return;
        (above.AggregateOrder, agg.AggregateOrder) = (agg.AggregateOrder, above.AggregateOrder);
        await ConfigService.SaveLevelKeyedAggregateAsync(above);
        await ConfigService.SaveLevelKeyedAggregateAsync(agg);
        // Reloads after both saves so the list reflects the stored order.
        aggregates = await ConfigService.GetLevelKeyedAggregatesAsync(LevelKey);
    }

    private async Task MoveDown(ConfigLevelKeyedAggregate agg)
    {
        if (AuthState.IsDesignerReadOnly)
        {
            listMessage = "Read-only mode is enabled — changes cannot be saved.";
            return;
        }

        listMessage = string.Empty;
        // Same as MoveUp, but the swap is with the nearest neighbour whose order is higher.
        var below = aggregates.Where(a => a.AggregateOrder > agg.AggregateOrder).OrderBy(a => a.AggregateOrder).FirstOrDefault();
        // Null when the aggregate already has the highest order, in which case nothing changes.
        if (below == null) return;
        (below.AggregateOrder, agg.AggregateOrder) = (agg.AggregateOrder, below.AggregateOrder);
        await ConfigService.SaveLevelKeyedAggregateAsync(below);
        await ConfigService.SaveLevelKeyedAggregateAsync(agg);
        aggregates = await ConfigService.GetLevelKeyedAggregatesAsync(LevelKey);
    }

    /// <summary>
    /// Checks in order of precedence: an empty name is text, a computed alias is numeric, then the
    /// schema type decides, and unknown fields are text. For example, "datetime2" maps to "date"
    /// and "bit" to "bool".
    /// </summary>
    private string GetFieldCategory(string fieldName, int levelKey)
    {
        if (string.IsNullOrEmpty(fieldName)) return "text";
        // Computed fields count as numeric — their values are calculated numbers
        if (computedFieldAliasesByLevel.TryGetValue(levelKey, out var computedAliases) && computedAliases.Contains(fieldName))
            return "numeric";
        if (!schemaTypeMaps.TryGetValue(levelKey, out var typeMap)) return "text";
        if (!typeMap.TryGetValue(fieldName, out var dataType)) return "text";
        if (NumericTypes.Contains(dataType)) return "numeric";
        if (DateTypes.Contains(dataType)) return "date";
        if (BoolTypes.Contains(dataType)) return "bool";
        return "text";
    }

    /// <summary>
    /// Text and any unrecognised category share the equals and not-equals options.
    /// </summary>
    private List<ConditionOption> GetConditionsForField(string fieldName, int levelKey)
    {
        return GetFieldCategory(fieldName, levelKey) switch
        {
            "numeric" => NumericConditions,
            "date"    => DateConditions,
            "bool"    => BoolConditions,
            _         => TextConditions
        };
    }

    /// <summary>
    /// Offers fields from the current and ancestor levels that share Field A's category, excluding
    /// Field A itself on its own level. Levels with no match are omitted. For example, a numeric
    /// Field A "Amount" on level 2 can still be compared with a numeric "Amount" on level 1.
    /// </summary>
    private List<(int LevelKey, string LevelName, List<ConfigTemplateLevelField> Fields)> GetFieldBOptions(string fieldAName, int fieldALevelKey)
    {
        var result = new List<(int, string, List<ConfigTemplateLevelField>)>();
        if (string.IsNullOrEmpty(fieldAName)) return result;

        var category = GetFieldCategory(fieldAName, fieldALevelKey);

        foreach (var (lvlKey, lvlName, fields) in allLevelFields)
        {
            var matching = fields
                .Where(f => (f.FieldName != fieldAName || lvlKey != fieldALevelKey)
                            && GetFieldCategory(f.FieldName, lvlKey) == category)
                .ToList();
            if (matching.Any())
                result.Add((lvlKey, lvlName, matching));
        }

        return result;
    }

    /// <summary>
    /// Falls back to FieldName when DisplayName is empty.
    /// </summary>
    private string GetDisplayName(ConfigTemplateLevelField field)
        => string.IsNullOrEmpty(field.DisplayName) ? field.FieldName : field.DisplayName;

    /// <summary>
    /// Expects "levelKey:aggregateKey". An empty value clears both keys, while a malformed one
    /// leaves the previous keys unchanged.
    /// </summary>
    private void OnAggregateCheckChanged(int idx, ChangeEventArgs e)
    {
        var val = e.Value?.ToString() ?? string.Empty;
        if (string.IsNullOrEmpty(val))
        {
            editingChecks[idx].AggregateSourceLevelKey = null;
            editingChecks[idx].AggregateConfigKey = null;
            return;
        }
        var parts = val.Split(':', 2);
        if (parts.Length == 2 && int.TryParse(parts[0], out var levelKey) && int.TryParse(parts[1], out var aggKey))
        {
            editingChecks[idx].AggregateSourceLevelKey = levelKey;
            editingChecks[idx].AggregateConfigKey = aggKey;
        }
    }
    
    /// <summary>
    /// A blank or non-integer value clears MeasureKey.
    /// </summary>
    private void OnMeasureCheckChanged(int idx, ChangeEventArgs e)
    {
        var val = e.Value?.ToString() ?? string.Empty;
        if (string.IsNullOrEmpty(val) || !int.TryParse(val, out var measureKey))
        {
            editingChecks[idx].MeasureKey = null;
            return;
        }
        editingChecks[idx].MeasureKey = measureKey;
    }

    /// <summary>
    /// Blank input clears the threshold. Input that does not parse as a decimal under the current
    /// culture keeps the previous value.
    /// </summary>
    private void OnThresholdChanged(int idx, ChangeEventArgs e)
    {
        var val = e.Value?.ToString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(val))
        {
            editingChecks[idx].ThresholdPercent = null;
            return;
        }
        if (decimal.TryParse(val, out var val2))
            editingChecks[idx].ThresholdPercent = val2;
    }

    /// <summary>
    /// Only hides the form; the editing state stays until the next AddNew or EditAggregate
    /// overwrites it.
    /// </summary>
    private void CancelForm()
    {
        showForm = false;
        formError = string.Empty;
    }

    private void GoBack()
    {
        // For example, a ReturnExpanded of 4 gives "/admin/analysis?expanded=4".
        var url = ReturnExpanded > 0
            ? $"/admin/analysis?expanded={ReturnExpanded}"
            : "/admin/analysis";
        Navigation.NavigateTo(url);
    }
}
