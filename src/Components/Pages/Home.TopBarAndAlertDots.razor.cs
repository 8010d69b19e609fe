/*
 * Handles the Home page's top-bar toggles and builds per-tile display data. The tooltip and
 * progress-mode toggles update component state, persist the choice, then rebuild TopBar.Controls
 * so the bar reflects it. GetAlertDots turns a tile's alert groups into positioned dots.
 * BuildTileRenderList and InsertPaired order a level's tile fields and value aggregates so each
 * paired aggregate renders right after the item it pairs with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages
{
    public partial class Home : IDisposable
    {
        private async Task ToggleTileTooltips()
        {
            _tileTooltipsEnabled = !_tileTooltipsEnabled;
            // The new value is saved through JS interop. Turning tooltips off also hides any
            // global tooltip that is already showing.
            await JS.InvokeVoidAsync("tileTooltips.save", _tileTooltipsEnabled);
            if (!_tileTooltipsEnabled)
                await JS.InvokeVoidAsync("hideGlobalTooltip");
            TopBar.Controls = BuildTopBarControls();
            StateHasChanged();
        }

        private async Task ToggleProgressModeAndReload()
        {
            // Cycles fill → bar → off → fill. Any other value, including null, falls to the
            // default arm and becomes "fill".
            progressMode = progressMode switch
            {
                "fill" => "bar",
                "bar"  => "off",
                _      => "fill"
            };
            var user = await AuthState.GetCurrentUserAsync();
            // With no current user, the new mode lives only in component state and is not saved.
            if (user != null)
            {
                var pref = await ConfigService.GetUserPreferenceAsync(user.UserKey);
                pref.ProgressMode = progressMode;
                await ConfigService.SaveUserPreferenceAsync(pref);
            }
            TopBar.Controls = BuildTopBarControls();
            // isLoading is set and rendered before the await, so the loading state shows while
            // LoadCurrentLevel runs.
            isLoading = true;
            StateHasChanged();
            await LoadCurrentLevel(skipRowLoad: false);
            isLoading = false;
            StateHasChanged();
        }

        private List<AlertDotEntry> GetAlertDots(TileState state, string rowKey)
        {
            var dots = new List<AlertDotEntry>();
            if (state == null || state.AlertDetailsByColor == null || !state.AlertDetailsByColor.Any())
                return dots;

            // Groups keep the order they have in AlertDetailsByColor. The first five get their own
            // coloured dot.
            var sorted = state.AlertDetailsByColor;
            var shown  = sorted.Take(5).ToList();
            var rest   = sorted.Skip(5).ToList();

            // Dots sit 14px apart. With seven groups, five dots go at 14, 28, 42, 56 and 70, and
            // one grey overflow dot at 84 merges the detail lists of the last two groups.
            int leftPx = 14;
            for (int i = 0; i < shown.Count; i++)
            {
                // Ids are rowKey_0 to rowKey_4, plus rowKey_overflow, so they stay unique within a
                // row.
                dots.Add(new AlertDotEntry(rowKey + "_" + i, shown[i].Item1, shown[i].Item2, leftPx));
                leftPx += 14;
            }
            if (rest.Any())
                dots.Add(new AlertDotEntry(rowKey + "_overflow", "#888888", rest.SelectMany(g => g.Item2).ToList(), leftPx));
            return dots;
        }

        private List<(bool isField, ConfigTemplateLevelField field, int aggIndex)> BuildTileRenderList()
        {
            if (currentDynamicLevel == null)
                return new List<(bool, ConfigTemplateLevelField, int)>();

            // Exclude title fields — those are header only.
            var tileFields = currentDynamicLevel.TileFields
                .Where(f => !f.IsTitleField1 && !f.IsTitleField2)
                .ToList();

            // Queue: items available as pair anchors
            var anchors = new Queue<(string anchorName, bool isField, ConfigTemplateLevelField field, int aggIndex)>();
            // Buffer: aggregates waiting to become a pair anchor
            var pendingAggs = new List<(int aggIndex, ConfigTemplateMeasure agg)>();

            // Non-title fields become anchors first, in TileFields order.
            foreach (var f in tileFields)
                anchors.Enqueue((f.FieldName, true, f, -1));

            for (int i = 0; i < currentValueAggregates.Count; i++)
                pendingAggs.Add((i, currentValueAggregates[i]));

            // Aggregates targeted by a PairedFieldName that doesn't exist as a field at this level
            // become anchors themselves.
            var fieldNames = tileFields.Select(f => f.FieldName).ToHashSet();
            // Names that aggregates pair with but that match no field at this level.
            var orphanPairTargets = pendingAggs
                .Where(p => !string.IsNullOrEmpty(p.agg.PairedFieldName) && !fieldNames.Contains(p.agg.PairedFieldName))
                .Select(p => p.agg.PairedFieldName)
                .ToHashSet();

            foreach (var (idx, agg) in pendingAggs.ToList())
            {
                // An aggregate whose FieldName is one of those names becomes an anchor after all
                // fields. For example, if aggregate A pairs with "X" and there is no field X, the
                // aggregate named X is anchored and A follows it.
                if (orphanPairTargets.Contains(agg.FieldName))
                {
                    pendingAggs.Remove((idx, agg));
                    anchors.Enqueue((agg.FieldName, false, null, idx));
                }
            }

            var ordered = new List<(bool isField, ConfigTemplateLevelField field, int aggIndex)>();

            while (anchors.Count > 0)
            {
                var (anchorName, isField, field, aggIdx) = anchors.Dequeue();
                ordered.Add((isField, field, aggIdx));
                // Immediately insert this anchor's partners right after it
                InsertPaired(anchorName, ordered, pendingAggs);
            }

            // Append any pendingAggs that never received a pair anchor
            foreach (var (aggIndex, _) in pendingAggs)
                ordered.Add((false, null, aggIndex));

            // Each field and each aggregate index appears exactly once. Pending aggregates leave
            // the list only when they are placed, and leftovers are appended.
            return ordered;
        }

        private static void InsertPaired(string anchorName, List<(bool isField, ConfigTemplateLevelField field, int aggIndex)> renderList,
                                          List<(int aggIndex, ConfigTemplateMeasure agg)> pendingAggs)
        {
            // The partner list is materialised first because the loop below removes items from
            // pendingAggs.
            var matchedPartners = pendingAggs
                .Where(p => !string.IsNullOrEmpty(p.agg.PairedFieldName) && p.agg.PairedFieldName == anchorName)
                .ToList();

            foreach (var pair in matchedPartners)
            {
                // Removal before the recursive call means each aggregate is placed once. It also
                // ends recursion even when pairings form a cycle.
                pendingAggs.Remove(pair);
                renderList.Add((false, null, pair.aggIndex));
                // Recursively insert partners of this agg (agg-to-agg pairing)
                InsertPaired(pair.agg.FieldName, renderList, pendingAggs);
            }
        }
    }
}
