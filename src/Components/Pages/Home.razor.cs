/*
 * Code-behind for the authorized root page. It drives tooltips and the alert popup through JS
 * interop, loads rows and tile state for the current drill-down level, and builds join keys and
 * title text for the markup. LoadCurrentLevel gets rows in one of three ways: expand-all children,
 * a paged list, or capped tiles. It then gathers tile states, note counts and rolled-up measures,
 * and writes them to component fields only if no newer load has started. The timers are
 * System.Timers timers and fire off the render context, so their callbacks return to it through
 * InvokeAsync.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using Timer = System.Timers.Timer;
using VisualNavigator.Services;
using VisualNavigator.ConfigModels;
using VisualNavigator;

namespace VisualNavigator.Components.Pages
{
    [Authorize]
    [Route("/")]
    public partial class Home : ComponentBase, IDisposable
    {
        // Popup state — read by Home.razor.
        private bool popupVisible;
        /// <summary>
        /// Alert detail under the cursor in the popup; SetPopupRowHover sets it and hiding the
        /// popup clears it.
        /// </summary>
        private AlertDetail? hoveredDetail;
        private DynamicRow? popupAnchorRow;
        private double popupX;
        private double popupY;
        /// <summary>
        /// One-shot timer for a pending popup hide; null when no hide is pending, and disposed
        /// whenever it is replaced, cancelled or fires.
        /// </summary>
        private Timer? _popupHideTimer;
        private bool hasSavedPreferences;
        private bool filterActionsOpen;
        private bool indicatorFilterMatchAll;
        private Timer? _textDebounceTimer;
        private bool listView;
        /// <summary>
        /// Only meaningful in list view; the tile and expand-all paths set it to 0.
        /// </summary>
        private int totalRows;
        private bool templateNotFound;
        private int currentLevelIndex;
        private bool currentLevelHasDetailLayout;
        /// <summary>
        /// Incremented at the start of each LoadCurrentLevel call; a load writes its results only
        /// while its captured value still equals this field.
        /// </summary>
        private int _loadGeneration;
        private bool _expandAllActive;
        private int _totalChildCount;
        private const int ExpandAllChildLimit = 500;
        /// <summary>
        /// Row cap for the tile path; GetRowsAsync receives it, and any surplus rows are trimmed
        /// after the call.
        /// </summary>
        private const int TileRowCeiling = 5000;
        private bool _tileResultTruncated;
        /// <summary>
        /// First tile measure with ShowAsFill and "Average" aggregation, or null when progressMode
        /// is "off" or no measure matches.
        /// </summary>
        private ConfigTemplateMeasure? currentFillAggregate;
        private bool _manhattanMode;
        /// <summary>
        /// Reset by LoadCurrentLevel in Manhattan mode so the 2D scroll measurement runs again for
        /// the new rows.
        /// </summary>
        private bool _manhattanScrollInitialized;
        private int? _savedTileSize;
        private Timer? _tileSizeDebounceTimer;
        private int? _savedManhattanSize;
        private Timer? _manhattanSizeDebounceTimer;
        /// <summary>
        /// Content is a '|'-separated list of lines; nothing is shown when tooltips are disabled or
        /// the content is null or empty.
        /// </summary>
        private async Task ShowTooltip(string content)
        {
            if (!_tileTooltipsEnabled) return;
            if (string.IsNullOrEmpty(content)) return;
            var lines = content.Split('|');

            var finalLines = lines.Select(l =>
            {
                // Indicator color dot tooltip command: "●#<color>#<tooltipText>".
                // The first '#' after the dot starts the color, the next '#' ends it;
                // the tooltip text is the remainder. Convert to
                // "IND:<color>:<tooltipText>" so JS passes both parts on.
                if (l.StartsWith("●#") && l.Count(c => c == '#') >= 2)
                {
                    // Example: "●#red#Late #3" gives "red#Late #3", which splits once into ["red",
                    // "Late #3"] and yields "IND:red:Late #3"; later '#' characters stay in the
                    // text.
                    var inner = l.Substring(2).Split('#', 2);
                    if (inner.Length == 2)
                        return $"IND:{inner[0]}:{inner[1]}";
                }
                // Lines without the dot prefix pass through unchanged.
                return l;
            }).ToArray();

            // The cast to object makes the string array travel as one argument rather than being
            // spread as the params array of arguments.
            await JS.InvokeVoidAsync("showTooltip", (object)finalLines);
        }

        private async Task HideTooltip()
        {
            await JS.InvokeVoidAsync("hideTooltip");
        }

        // Click handler for the alert dot: opens floating popup anchored to the
        // dot element, listing each "Measure value" detail on its own line.
        // Stays open while the cursor is over the popup (timer reset by hover events).
        private async Task ShowAlertPopup(ElementReference dotRef, List<AlertDetail> details, DynamicRow? anchorRow, string color = "#cc0000")
        {
            if (dotRef.Id == null) return; // unrendered reference; bail
            // Cancel any pending hide first so a timer scheduled for the previous popup cannot
            // close this one.
            _popupHideTimer?.Stop();
            _popupHideTimer?.Dispose();
            _popupHideTimer = null;
            popupAlertDetails = details;
            popupAlertColor = color;
            popupAnchorRow = anchorRow;
            // Position is awaited before popupVisible is set, so the popup is never shown at the
            // previous anchor's coordinates.
            var pos = await JS.InvokeAsync<DotPosition>("getElementPosition", dotRef);
            popupX = pos.X;
            popupY = pos.Y;
            popupVisible = true;
            // Re-render with the new details, color, position and visibility.
            StateHasChanged();
        }

        // Schedule popup to close after 600 ms (gives mouse time to travel to the popup).
        private void ScheduleHideAlertPopup()
        {
            _popupHideTimer?.Stop();
            _popupHideTimer?.Dispose();
            // AutoReset false makes the timer fire once per schedule; each call replaces any
            // earlier pending hide.
            _popupHideTimer = new Timer(600) { AutoReset = false };
            // Elapsed runs on a thread-pool thread, so state changes and StateHasChanged are
            // marshalled through InvokeAsync.
            _popupHideTimer.Elapsed += (_, _) =>
            {
                // The field is cleared before disposing so it never refers to a disposed timer.
                var t = _popupHideTimer;
                _popupHideTimer = null;
                t?.Dispose();
                // The returned task is discarded, so exceptions are caught and logged inside
                // rather than left unobserved.
                _ = InvokeAsync(() =>
                {
                    try
                    {
                        popupVisible = false;
                        // Details are reset to an empty list, not null, so the markup can still
                        // enumerate them.
                        popupAlertDetails = new List<AlertDetail>();
                        popupAnchorRow = null;
                        hoveredDetail = null;
                        StateHasChanged();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "ScheduleHideAlertPopup continuation failed");
                    }
                    return Task.CompletedTask;
                });
            };
            _popupHideTimer.Start();
        }

        // Cancel a pending hide (mouse entered the popup before the timer fired).
        private void CancelHideAlertPopup()
        {
            // Stops and drops the pending hide; keeps the popup visible while the cursor is over
            // it.
            _popupHideTimer?.Stop();
            _popupHideTimer?.Dispose();
            _popupHideTimer = null;
            popupVisible = true;
        }

        // Track which popup row is hovered so the corresponding source-row tile can highlight.
        private void SetPopupRowHover(AlertDetail detail, bool hovered)
        {
            // Passing hovered = false clears the highlight whichever detail was hovered.
            hoveredDetail = hovered ? detail : null;
            StateHasChanged();
        }

        /// <summary>
        /// Loads rows + tile state for the current level: tile dot colors, note
        /// badge counts, fill/value aggregates and measure visibility. Results of
        /// a load that has been superseded by a newer one are discarded.
        /// </summary>
        private async Task LoadCurrentLevel(bool skipRowLoad = false)
        {
            // Without a template or level there is nothing to load, and all state is left as it
            // was.
            if (TemplateState.CurrentTemplate == null || currentDynamicLevel == null) return;

            // Manhattan re-render path (e.g. after an in-place sort change): the
            // 2D-scroll measurement logic only runs on first render, so force it
            // to re-run when rows are reloaded.
            if (_manhattanMode) _manhattanScrollInitialized = false;

            // Example: load A takes 1 and awaits; load B takes 2 and finishes first; A then sees 1
            // != 2 and discards its results.
            int generation = ++_loadGeneration;
            try
            {
                // Defaults are the current values, so with skipRowLoad the existing rows and total
                // are carried through to the tile-state steps.
                var fetchedRows = currentRows;
                var fetchedTotal = totalRows;
                bool fetchedTruncated = false;
                // The last breadcrumb row is the parent that filters this level; it is null at the
                // top level.
                var parentRow = breadcrumbRows.Any() ? breadcrumbRows.Last() : null;

                // === Row loading (skipped when skipRowLoad is set; the current rows are kept). ===
                if (!skipRowLoad)
                {
                    var prevLevel = currentLevelIndex > 0 ? levels[currentLevelIndex - 1] : null;
                    var nextLevel = currentLevelIndex < levels.Count - 1 ? levels[currentLevelIndex + 1] : null;

                    // Expand-all needs a child level; on the last level the list or tile path is
                    // used instead.
                    if (_expandAllActive && nextLevel != null)
                    {
                        if (ExpandAllDebugLogging) Logger.LogInformation(
                            "[ExpandAll] LoadCurrentLevel: currentLevelIndex={LevelIndex}, currentLevel={LevelName}, childLevel={ChildLevelName}, currentRows.Count={RowCount}",
                            currentLevelIndex,
                            currentDynamicLevel.Level.DisplayName,
                            nextLevel.Level.DisplayName,
                            currentRows.Count);

                        // Snapshot of the parents taken before currentRows is replaced by child
                        // rows later in this load.
                        _expandAllParentRows = currentRows.ToList();

                        // Build group labels for expand-all using the relationship join fields
                        var pLevel = levels[currentLevelIndex];
                        var expandRelationships = nextLevel.Relationships;
                        var tf1 = pLevel.TileFields.FirstOrDefault(f => f.IsTitleField1);
                        var tf2 = pLevel.TileFields.FirstOrDefault(f => f.IsTitleField2);
                        var firstField = pLevel.TileFields.FirstOrDefault();
                        _expandAllGroupLabels = new Dictionary<string, string>();
                        if (ExpandAllDebugLogging) Logger.LogInformation(
                            "[ExpandAll] relationshipCount={RelationshipCount}",
                            expandRelationships.Count);

                        if (ExpandAllDebugLogging) Logger.LogInformation(
                            "[ExpandAll] TitleField1={TF1}, TitleField2={TF2}, FirstField={FF}",
                            tf1?.FieldName ?? "null",
                            tf2?.FieldName ?? "null",
                            firstField?.FieldName ?? "null");

                        if (expandRelationships.Any())
                        {
                            foreach (var pRow in _expandAllParentRows)
                            {
                                // A parent missing any join field gets an empty key and no label,
                                // so its children fall back to the raw key.
                                var joinKey = BuildParentJoinTupleKey(pRow, expandRelationships);
                                if (string.IsNullOrEmpty(joinKey)) continue;
                                string label;
                                if (tf1 != null || tf2 != null)
                                {
                                    var t1 = tf1 != null ? pRow.GetDisplayString(tf1) : null;
                                    var t2 = tf2 != null ? pRow.GetDisplayString(tf2) : null;
                                    // Example: title fields "Acme" and "" give "Acme"; "Acme" and
                                    // "East" give "Acme East".
                                    label = string.Join(" ", new[] { t1, t2 }.Where(s => !string.IsNullOrEmpty(s)));
                                }
                                else label = firstField != null ? pRow.GetDisplayString(firstField) : joinKey;
                                if (string.IsNullOrEmpty(label)) label = joinKey;
                                // Parents that share a join key overwrite each other, and the last
                                // one's label wins.
                                _expandAllGroupLabels[joinKey] = label;
                            }
                        }

                        if (ExpandAllDebugLogging) Logger.LogInformation(
                            "[ExpandAll] Built {LabelCount} group labels. Sample keys: {Keys}",
                            _expandAllGroupLabels.Count,
                            string.Join(", ", _expandAllGroupLabels.Keys.Take(5)));

                        // Fetches children of every current row; the grandchild level, two below,
                        // is passed when it exists.
                        fetchedRows = await DynamicDataService.GetRowsForParentsAsync(
                            TemplateState.CurrentTemplate.TemplateKey,
                            nextLevel,
                            currentDynamicLevel,
                            currentRows,
                            currentLevelIndex + 2 < levels.Count ? levels[currentLevelIndex + 2] : null);

                        fetchedTotal = 0; // not used in expand-all; rows rendered directly
                        if (ExpandAllDebugLogging) Logger.LogInformation(
                            "[ExpandAll] Fetched {ChildCount} child rows",
                            fetchedRows.Count);

                        // Also log sample joined child keys
                        if (fetchedRows.Any() && expandRelationships.Any())
                        {
                            // Child keys use the child side of the same relationships, so they
                            // match the parent keys used for labels.
                            var sampleChildKeys = fetchedRows.Take(5)
                                .Select(r => BuildChildJoinTupleKey(r, expandRelationships))
                                .ToList();
                            if (ExpandAllDebugLogging) Logger.LogInformation(
                                "[ExpandAll] Sample child join keys: {Values}",
                                string.Join(", ", sampleChildKeys));
                        }
                    }
                    else if (listView)
                    {
                        (fetchedRows, fetchedTotal) = await DynamicDataService.GetRowsPagedAsync(
                            TemplateState.CurrentTemplate.TemplateKey,
                            currentDynamicLevel,
                            prevLevel,
                            parentRow,
                            activeFilters.Values.ToList(),
                            currentPage,
                            pageSize,
                            nextLevel);
                    }
                    else
                    {
                        // Tile path fetches with the ceiling and no paging.
                        fetchedRows = await DynamicDataService.GetRowsAsync(
                            TemplateState.CurrentTemplate.TemplateKey,
                            currentDynamicLevel,
                            prevLevel,
                            parentRow,
                            activeFilters.Values.ToList(),
                            nextLevel,
                            TileRowCeiling);
                        // Example: 5,001 rows returned gives truncated = true and keeps the first
                        // 5,000.
                        fetchedTruncated = fetchedRows.Count > TileRowCeiling;
                        if (fetchedTruncated) fetchedRows = fetchedRows.Take(TileRowCeiling).ToList();
                        fetchedTotal = 0;
                    }
                }

                // === Tile state — in expand-all mode the fetched rows belong to the
                //     child level, so tile state and measures are computed for it. ===
                var effectiveLevel = _expandAllActive && currentLevelIndex < levels.Count - 1
                    ? levels[currentLevelIndex + 1]
                    : currentDynamicLevel;
                // Index paired with effectiveLevel and used below to filter measures by level
                // depth.
                var effectiveLevelIndex = _expandAllActive && currentLevelIndex < levels.Count - 1
                    ? currentLevelIndex + 1
                    : currentLevelIndex;
                // Combined query: returns each row's tile state (dot color and alert data).
                var tileStates = await DynamicDataService.GetRolledUpTileStateAsync(
                    TemplateState.CurrentTemplate.TemplateKey, effectiveLevel, levels, fetchedRows, parentRow);
                var noteCounts = new Dictionary<string, int>();
                // Primary-key values as strings, with blanks dropped; the note-count query is
                // skipped when none remain.
                var tileKeys = fetchedRows
                    .Select(r => r.Fields.TryGetValue(effectiveLevel.PrimaryKeyField, out var v) ? v?.ToString() ?? "" : "")
                    .Where(k => !string.IsNullOrEmpty(k))
                    .ToList();
                if (tileKeys.Any())
                {
                    noteCounts = await ConfigService.GetNoteCountsByRecordKeysAsync(
                        TemplateState.CurrentTemplate.TemplateKey, effectiveLevel.Level.LevelKey, tileKeys);
                }

                ConfigTemplateMeasure? fillAggregate = null;
                var valueAggregates = new List<ConfigTemplateMeasure>();
                var fillValues = new Dictionary<string, decimal>();
                var valueValuesList = new List<Dictionary<string, decimal>>();

                // Measures, computed fields and visibility are read on every load, including
                // skipRowLoad loads.
                var allMeasures = await ConfigService.GetTemplateMeasuresAsync(TemplateState.CurrentTemplate.TemplateKey);
                var allComputedFields = await ConfigService.GetAllLevelComputedFieldsForTemplateAsync(TemplateState.CurrentTemplate.TemplateKey);
                var levelMeasureVis = await ConfigService.GetLevelMeasureVisibilityDictAsync(effectiveLevel.Level.LevelKey);

                // A measure shows on the tile when its own level sits at or below the
                // display level (equal levels included) and, if a visibility setting
                // exists for it on this level, it is shown on the tile, tooltip or list.
                var tileMeasures = allMeasures.Where(m =>
                {
                    // Example: with effectiveLevelIndex 1, a measure from level 0 is excluded and
                    // one from level 1 or 2 is kept; a source level not found in levels is
                    // excluded.
                    var mLvlIdx = levels.FindIndex(l => l.Level.LevelKey == m.SourceLevelKey);
                    if (mLvlIdx < 0 || mLvlIdx < effectiveLevelIndex) return false;
                    if (!levelMeasureVis.TryGetValue(m.MeasureKey, out var vis)) return true;
                    return vis.ShowOnTile || vis.ShowOnTooltip || vis.ShowInList;
                }).ToList();
                // Runs before tileMeasures is copied into valueAggregates, so the copy reflects
                // whatever the call leaves in the list.
                DynamicDataService.EnsureMeasuresForComputedFields(tileMeasures, effectiveLevel.ComputedFields, allMeasures);

                if (fetchedRows.Any())
                {
                    // With no rows, every aggregate list stays empty and fillAggregate stays null.
                    valueAggregates = tileMeasures.ToList();

                    if (progressMode != "off")
                    {
                        fillAggregate = tileMeasures.FirstOrDefault(m => m.ShowAsFill && m.AggregationType == "Average");
                    }

                    // Every measure query starts before any is awaited, so they run concurrently.
                    var valueAggTasks = valueAggregates.Select(measure =>
                        DynamicDataService.GetRolledUpMeasureAsync(
                            TemplateState.CurrentTemplate.TemplateKey,
                            effectiveLevel,
                            levels,
                            fetchedRows,
                            measure,
                            allComputedFields)).ToList();
                    // WhenAll returns results in task order, so valueResults[i] belongs to
                    // valueAggregates[i].
                    var valueResults = await Task.WhenAll(valueAggTasks);
                    for (int i = 0; i < valueAggregates.Count; i++)
                    {
                        valueValuesList.Add(valueResults[i]);
                        // Reference comparison picks the fill measure's per-row values out of the
                        // results.
                        if (valueAggregates[i] == fillAggregate)
                            fillValues = valueResults[i];
                    }

                    // Applied after all aggregates are available, writing into the fetched rows
                    // before they are committed.
                    DynamicDataService.ApplyMeasureBasedComputedFields(
                        fetchedRows,
                        effectiveLevel.PrimaryKeyField,
                        effectiveLevel.ComputedFields,
                        valueAggregates,
                        valueValuesList);
                }

                // Detail-layout flag is for the effective level, so in expand-all it describes the
                // child level.
                bool hasDetailLayout = await ConfigService.LevelHasDetailLayoutAsync(effectiveLevel.Level.LevelKey);

                // Stale load; a newer call owns the page state.
                if (generation != _loadGeneration) return;

                // All results are written together with no await in between, so rows and tile
                // state always come from the same load.
                currentRows = fetchedRows;
                totalRows = fetchedTotal;
                _tileResultTruncated = fetchedTruncated;
                // Both dictionaries share the row keys of tileStates; one holds only the color,
                // the other the whole state.
                rowIndicatorColors = tileStates.ToDictionary(k => k.Key, v => v.Value.IndicatorColor);
                rowAlertDots = tileStates.ToDictionary(k => k.Key, v => v.Value);
                tileNoteCounts = noteCounts;

                currentFillAggregate = fillAggregate;
                currentValueAggregates = valueAggregates;
                currentLevelMeasureVisibility = levelMeasureVis;
                rowFillValues = fillValues;
                rowValueValuesList = valueValuesList;
                currentLevelHasDetailLayout = hasDetailLayout;
                // The empty-result message is shown only when no rows came back.
                detailMessage = currentRows.Any() ? string.Empty : "No further detail is available for this record.";
                // Clears an error left by an earlier failed load.
                levelError = string.Empty;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "LoadCurrentLevel failed for template {TemplateKey} level {LevelIndex}",
                    TemplateState.CurrentTemplate?.TemplateKey, currentLevelIndex);
                // Failures are always logged, but a stale failed load does not overwrite a newer
                // load's messages.
                if (generation != _loadGeneration) return;
                var levelName = currentDynamicLevel?.Level.DisplayName ?? $"level {currentLevelIndex}";
                var templateName = TemplateState.CurrentTemplate?.Name ?? "unknown template";
                // User lookup is awaited so the error record can carry the username.
                var user = await AuthState.GetCurrentUserAsync();
                ErrorLog.Log("Dashboard", ex, templateName, levelName, user?.Username);
                detailMessage = string.Empty;
                // The exception message is shown as the level error, and the detail message is
                // cleared.
                levelError = ex.Message;
            }
        }

        // For expand-all, group labels are keyed the same as the parent join key so we
        // can use it directly. Falls back to the raw key when no label is known.
        private string ResolveExpandAllGroupLabel(string groupKey)
        {
            // Keys come from BuildParentJoinTupleKey, so a child's join key finds its parent's
            // label directly.
            if (_expandAllGroupLabels.TryGetValue(groupKey, out var label))
            {
                return label;
            }
            return groupKey;
        }

        /// <summary>
        /// Key from the parent side of each relationship.
        /// </summary>
        private static string BuildParentJoinTupleKey(
            DynamicRow row,
            IReadOnlyList<ConfigTemplateLevelRelationship> relationships)
            => BuildJoinTupleKey(row, relationships, useParentFields: true);

        /// <summary>
        /// Key from the child side, comparable to the parent key for the same relationships.
        /// </summary>
        private static string BuildChildJoinTupleKey(
            DynamicRow row,
            IReadOnlyList<ConfigTemplateLevelRelationship> relationships)
            => BuildJoinTupleKey(row, relationships, useParentFields: false);

        private static string BuildJoinTupleKey(
            DynamicRow row,
            IReadOnlyList<ConfigTemplateLevelRelationship> relationships,
            bool useParentFields)
        {
            // An empty key means "no key"; callers skip such rows.
            if (!relationships.Any()) return string.Empty;

            var parts = new List<string>();
            // Sorting by JoinOrder gives parent and child keys their parts in the same order.
            foreach (var rel in relationships.OrderBy(r => r.JoinOrder))
            {
                var fieldName = useParentFields ? rel.ParentFieldExpression : rel.ChildFieldExpression;
                // A single missing or null join field makes the whole key empty rather than
                // partial.
                if (!row.Fields.TryGetValue(fieldName, out var value) || value == null)
                {
                    return string.Empty;
                }
                parts.Add(value.ToString() ?? string.Empty);
            }

            return string.Join("\u001F", parts);
        }

        private TileState? GetTileStateForRow(DynamicRow row)
        {
            // Rows without a string key have no tile state.
            var key = GetRowStringKey(row);
            if (key == null) return null;
            // Returns null when the row has no entry in rowAlertDots.
            return rowAlertDots.TryGetValue(key, out var state) ? state : null;
        }

        // Title text for the Manhattan-square path. With any TitleField slot filled, joins the
        // filled ones with "\n"; with none, falls back to TileFields.First() / empty. Then drops
        // line 2 when the tile is narrow (manhattanSquareSize < 150) and prepends DisplayName above the title.
        private string GetManhattanSquareTitleText(DynamicRow row)
        {
            // Titles come from displayLevel; without one the square has no title.
            var level = displayLevel;
            if (level == null) return string.Empty;

            var tf1 = level.TileFields.FirstOrDefault(f => f.IsTitleField1);
            var tf2 = level.TileFields.FirstOrDefault(f => f.IsTitleField2);

            string titleText;
            if (tf1 != null || tf2 != null)
            {
                var t1 = tf1 != null ? row.GetDisplayString(tf1) : null;
                var t2 = tf2 != null ? row.GetDisplayString(tf2) : null;
                // Only non-empty parts are joined, so one empty title field leaves a single line.
                titleText = string.Join("\n", new[] { t1, t2 }.Where(s => !string.IsNullOrEmpty(s)));
            }
            else
            {
                var firstTitleField = level.TileFields.FirstOrDefault();
                titleText = firstTitleField != null ? row.GetDisplayString(firstTitleField) : string.Empty;
            }

            if (string.IsNullOrEmpty(titleText)) return string.Empty;

            var lines = titleText.Split('\n');
            // Example: size 120 with "Acme\nEast" keeps "Acme"; at 150 or above both lines stay.
            if (manhattanSquareSize < 150 && lines.Length > 1)
            {
                titleText = lines[0];
            }

            // The level name goes above the title only when the title itself is non-empty.
            if (!string.IsNullOrEmpty(level.Level.DisplayName))
            {
                return level.Level.DisplayName + "\n" + titleText;
            }

            return titleText;
        }
    }
}
