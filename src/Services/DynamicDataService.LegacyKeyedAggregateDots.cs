/*
 * Computes keyed-aggregate alert and OK dots for tiles when the levels between a tile's level and
 * the aggregate level can sit in different databases, so no single join query can be used. The
 * current level's table is queried first, in chunks of 2000 keys, for each row's primary key and
 * linking value. The loop then walks down one level per pass through GetRowsForParentsAsync,
 * carrying each row's originating top-level key along. At the aggregate level, values are summed
 * per (top-level key, key field value). Each sum is tested against the alert condition and written
 * into the matching TileState of the caller's result dictionary.
 */
using Npgsql;
using System.Data;
using System.Data.Common;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Oracle.ManagedDataAccess.Client;
using NpgsqlTypes;
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services
{
    // ============================================================
    // LEGACY KEYED-AGGREGATE DOT EVALUATION —
    // CROSS-SOURCE PATH
    // ============================================================

    public partial class DynamicDataService
    {
        /// <summary>
        /// Cross-source / parent-matching keyed-aggregate dot path. A single bulk
        /// query is impossible across databases, so this walks the parent chain
        /// one level at a time: it fetches the parent rows' (primary key →
        /// parent-field linking value), then hops one level toward the aggregate
        /// level, batch-querying that child level's rows by those linking values,
        /// IN-chunked at 2000. At the aggregate level the child rows are grouped
        /// by parent key plus the configured key field and summed into the
        /// per-tile dot evaluation. The linking value alone crosses the boundary
        /// between the two sources.
        /// </summary>
        private async Task ComputeLegacyKeyedAggregateDotsCrossSourceAsync(
            int levelIndex, int aggLevelIndex,
            List<object> rowKeys,
            ConfigDashboardTemplate template,
            DynamicLevel currentLevel,
            List<DynamicLevel> allLevels,
            int templateKey, DynamicLevel aggLevel,
            ConfigLevelKeyedAggregate config,
            Dictionary<string, TileState> result)
        {
            // The aggregate level must lie strictly below the current level, and with no row keys
            // there is nothing to look up, so the method returns and result stays untouched.
            if (aggLevelIndex <= levelIndex || rowKeys.Count == 0)
                return;
            var childLevel = allLevels[levelIndex + 1];
            if (!childLevel.Relationships.Any())
                return;
            // The first hop's link comes from the next level's relationship with the lowest
            // JoinOrder. The loop's first pass picks the same relationship again, so the field
            // stored on parentRows below is the one it reads back.
            var relationship = childLevel.Relationships
                .OrderBy(r => r.JoinOrder).First();

            // Only the current level's data source is opened here; deeper levels are read through
            // GetRowsForParentsAsync. A null source ends the method without adding dots.
            var ds = await GetLevelDataSourceAsync(template, currentLevel.Level);
            if (ds == null)
                return;

            var parentRows = new List<DynamicRow>();
            // Maps each fetched row to the string form of its primary key. That string later
            // becomes the grouping prefix and the lookup key into result, so it must match how the
            // caller keyed result.
            var parentKeys = new Dictionary<DynamicRow, string>();

            try
            {
                await using (var conn = await CreateConnectionAsync(ds))
                {
                    var esc = conn.Esc;

                    var p = conn.ParamPrefix;
                    // Keys are sent in IN lists of at most 2000 parameters per command; 4500 keys,
                    // for example, become three queries of 2000, 2000 and 500.
                    foreach (var chunk in ChunkList(rowKeys, 2000))
                    {
                        using var cmd = conn.Conn.CreateCommand();
                        // Parameter names restart at pk0 in every chunk, which is fine because
                        // each chunk gets its own command.
                        var parms = chunk.Select((_, i) => $"{p}pk{i}").ToList();
                        for (int i = 0; i < chunk.Count; i++)
                            AddParam(cmd, parms[i], chunk[i]);
                        cmd.CommandText = $@"SELECT {esc(currentLevel.PrimaryKeyField)}, {esc(relationship.ParentFieldExpression)}
                                              FROM {esc(currentLevel.Level.SchemaName)}.{esc(currentLevel.Level.TableName)}
                                              WHERE {esc(currentLevel.PrimaryKeyField)} IN ({string.Join(", ", parms)})";
                        using var reader = await cmd.ExecuteReaderAsync();
                        while (await reader.ReadAsync())
                        {
                            var pk = reader.IsDBNull(0) ? null : reader.GetValue(0);
                            var parentFieldValue = reader.IsDBNull(1) ? null : reader.GetValue(1);
                            // Rows lacking either a key or a linking value cannot be traced
                            // further and are dropped.
                            if (pk == null || parentFieldValue == null)
                                continue;
                            var parentRow = new DynamicRow();
                            // Only the linking field is kept on the synthetic row, which is all
                            // the loop's first pass needs.
                            parentRow.Fields[relationship.ParentFieldExpression] = parentFieldValue;
                            parentRows.Add(parentRow);
                            parentKeys[parentRow] = pk.ToString()!;
                        }
                    }
                }

                if (!parentRows.Any())
                    return;

                // Each pass treats parentRows as the parent level and fetches the next level down,
                // stopping after the aggregate level.
                for (int childIndex = levelIndex + 1; childIndex <= aggLevelIndex; childIndex++)
                {
                    var childLevelCur = allLevels[childIndex];
                    var parentLevelCur = allLevels[childIndex - 1];
                    bool isAggLevel = childIndex == aggLevelIndex;
                    // The following level is passed only for intermediate hops; at the aggregate
                    // level it is null.
                    var nextLevel = (!isAggLevel && childIndex + 1 < allLevels.Count) ? allLevels[childIndex + 1] : null;

                    if (!childLevelCur.Relationships.Any())
                        return;
                    var childRel = childLevelCur.Relationships
                        .OrderBy(r => r.JoinOrder).First();

                    // Translates a linking value back to the top-level key. If two parent rows
                    // share a linking value, the last one written wins.
                    var byLinkValue = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var pr in parentRows)
                    {
                        if (pr.Fields.TryGetValue(childRel.ParentFieldExpression, out var lv)
                            && lv != null
                            && parentKeys.TryGetValue(pr, out var parentPk))
                        {
                            byLinkValue[lv.ToString()!] = parentPk;
                        }
                    }

                    // Only at the aggregate level are the key and both value fields requested for
                    // the child rows.
                    var childTemplateProps = isAggLevel
                        ? new[] {
                            config.KeyFieldName,
                            config.Value1FieldName,
                            config.Value2FieldName
                        }
                        : null;

                    var childRows = await GetRowsForParentsAsync(
                        templateKey, childLevelCur, parentLevelCur,
                        parentRows, nextLevel, childTemplateProps);

                    // An empty level ends the walk, since nothing deeper can match.
                    if (!childRows.Any())
                        return;

                    if (isAggLevel)
                    {
                        // Sums per tile key and key field value, so one tile can receive several
                        // dots, one per distinct key value.
                        var byProject = new Dictionary<(string prefix, string suffix), (decimal v1, decimal v2)>();
                        foreach (var row in childRows)
                        {
                            if (!row.Fields.TryGetValue(childRel.ChildFieldExpression, out var rv) || rv == null)
                                continue;
                            // Child rows whose link value has no parent in this batch are skipped.
                            if (!byLinkValue.TryGetValue(rv.ToString()!, out var parentPkS))
                                continue;

                            var keyVal = row.Fields.TryGetValue(config.KeyFieldName, out var kv) ? kv : null;
                            var val1Raw = row.Fields.TryGetValue(config.Value1FieldName, out var v1) ? v1 : null;
                            var val2Raw = row.Fields.TryGetValue(config.Value2FieldName, out var v2) ? v2 : null;

                            if (val1Raw == null || val2Raw == null)
                                continue;
                            // Values are parsed from their string form with the current culture;
                            // any non-numeric value drops the whole row, not just that field.
                            if (!decimal.TryParse(val1Raw.ToString(), out var val1)
                                || !decimal.TryParse(val2Raw.ToString(), out var val2))
                                continue;

                            // Rows with no key field value fall into one shared group with an
                            // empty suffix.
                            var suffix = keyVal?.ToString() ?? "";
                            var grouping = (prefix: parentPkS, suffix: suffix);
                            // For example, rows for tile 17 with key "A" and (v1, v2) of (10, 20)
                            // and (20, 15) add up to (30, 35). Under Value2ExceedsValue1 that
                            // group raises an alert.
                            var acc = byProject.TryGetValue(grouping, out var existing)
                                ? existing
                                : (v1: 0m, v2: 0m);
                            byProject[grouping] = (acc.v1 + val1, acc.v2 + val2);
                        }

                        foreach (var ((prefix, suffix), (v1, v2)) in byProject)
                        {
                            // Groups whose key has no TileState in result are ignored; no new
                            // entries are created here.
                            if (!result.TryGetValue(prefix, out var agg))
                                continue;

                            // An unrecognised condition never counts as met, so such a group can
                            // only produce an OK dot.
                            bool condMet = config.AlertCondition switch
                            {
                                "Value2ExceedsValue1" => v2 > v1,
                                "Value2MeetsOrExceedsValue1" => v2 >= v1,
                                "Value2BelowValue1" => v2 < v1,
                                _ => false
                            };

                            // Because condMet is tested both ways, a group yields an alert dot or
                            // an OK dot, never both.
                            if (config.ShowAlertDot && condMet)
                            {
                                var detail = new AlertDetail
                                {
                                    DisplayName = config.DisplayName + " \u2014 " + suffix,
                                    LevelName = aggLevel.Level.DisplayName,
                                    LevelKey = aggLevel.Level.LevelKey,
                                    Value1Label = config.Value1Label,
                                    Value2Label = config.Value2Label,
                                    Value1Total = v1,
                                    Value2Total = v2,
                                    IsAlert = true,
                                    AlertColor = config.AlertColor ?? "#cc0000",
                                    KeyFieldName = config.KeyFieldName,
                                    KeyFieldValue = suffix,
                                    ShowOnDetail = config.ShowOnDetail
                                };
                                agg.AlertDetails.Add(detail);
                                // The same detail object is also indexed by colour, using the same
                                // red fallback as AlertColor above.
                                AddToAlertDetailsByColor(agg, config.AlertColor ?? "#cc0000", detail);
                            }

                            if (config.ShowOkDot && !condMet)
                            {
                                agg.HasOkDot = true;
                                agg.OkDetails.Add(new AlertDetail
                                {
                                    DisplayName = config.DisplayName + " \u2014 " + suffix,
                                    LevelName = aggLevel.Level.DisplayName,
                                    LevelKey = aggLevel.Level.LevelKey,
                                    Value1Label = config.Value1Label,
                                    Value2Label = config.Value2Label,
                                    Value1Total = v1,
                                    Value2Total = v2,
                                    IsAlert = false,
                                    KeyFieldName = config.KeyFieldName,
                                    KeyFieldValue = suffix,
                                    ShowOnDetail = config.ShowOnDetail
                                });
                            }
                        }
                    }
                    else
                    {
                        // Maps each child row to the top-level key it descends from, so the key
                        // survives every hop rather than being replaced by the intermediate
                        // level's own key.
                        var nextByPk = new Dictionary<DynamicRow, string>();
                        foreach (var cr in childRows)
                        {
                            if (cr.Fields.TryGetValue(childRel.ChildFieldExpression, out var cv)
                                && cv != null
                                && byLinkValue.TryGetValue(cv.ToString()!, out var parentPkNext))
                            {
                                nextByPk[cr] = parentPkNext;
                            }
                        }

                        // The child rows become the parents for the next pass; rows that matched
                        // no parent stay in the list but have no entry in parentKeys, so the next
                        // pass drops them.
                        parentRows = childRows;
                        parentKeys = nextByPk;
                        if (!parentRows.Any())
                            return;
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is logged with the level and aggregate identifiers and then rethrown
                // with its original stack, so the caller still sees the exception.
                _logger.LogError(ex,
                    "ComputeLegacyKeyedAggregateDotsCrossSourceAsync failed for level {LevelKey} keyed aggregate {KeyedAggregateKey} ({DisplayName})",
                    aggLevel.Level.LevelKey, config.KeyedAggregateKey, config.DisplayName);
                throw;
            }
        }
    }
}
