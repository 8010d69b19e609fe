/*
 * Counts child-table rows for each distinct parent key, for one parent level and its child level.
 * The method looks up the template and the child level's data source, then collects each parent
 * row's join values in relationship order. It sends batched parameterized GROUP BY COUNT queries
 * and returns a dictionary keyed by the child's join value, or by a composite key when several
 * columns form the join. Parents with no child rows get no entry.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Data.SqlClient;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

public partial class DynamicDataService {
    public async Task<Dictionary<object, int>> GetChildCountsAsync(int templateKey, DynamicLevel currentLevel, DynamicLevel childLevel, List<DynamicRow> parentRows)
    {
        var counts = new Dictionary<object, int>();
        // Any missing input returns an empty dictionary rather than null, so callers can always
        // index into the result.
        if (!parentRows.Any())
        {
            return counts;
        }

        var template = await _configService.GetTemplateAsync(templateKey);
        if (template == null)
        {
            return counts;
        }

        var dataSource = await GetLevelDataSourceAsync(template, childLevel.Level);
        if (dataSource == null)
        {
            return counts;
        }

        if (!childLevel.Relationships.Any())
        {
            return counts;
        }

        // Sorting by JoinOrder fixes each relationship's position, so the tuple slots, parameter
        // names, SELECT columns and reader ordinals all line up.
        var relationships = childLevel.Relationships.OrderBy(r => r.JoinOrder).ToList();
        var joinTuples = new List<object[]>();
        var seenKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in parentRows)
        {
            var tuple = new object[relationships.Count];
            var hasNull = false;
            for (int i = 0; i < relationships.Count; i++)
            {
                var relationship = relationships[i];
                // A missing field leaves value null, so a parent lacking any join field is skipped
                // rather than matched on a partial key.
                row.Fields.TryGetValue(relationship.ParentFieldExpression, out var value);
                if (value == null)
                {
                    hasNull = true;
                    break;
                }
                tuple[i] = value;
            }
            if (!hasNull)
            {
                var tupleKey = BuildJoinTupleKey(tuple);
                // Duplicate parent keys are sent only once, which keeps the parameter count down.
                if (seenKeys.Add(tupleKey))
                {
                    joinTuples.Add(tuple);
                }
            }
        }

        if (!joinTuples.Any())
        {
            return counts;
        }

        try
        {
            await using var connection = await CreateConnectionAsync(dataSource);
            Func<string, string> esc = connection.Esc;
            var paramPrefix = connection.ParamPrefix;
            // This caps parameters per command near 2000; for example, 3 relationships give 666
            // tuples and 1998 parameters. Max(1, ...) keeps at least one tuple per chunk when
            // there are more than 2000 relationships.
            var chunkSize = Math.Max(1, 2000 / relationships.Count);

            foreach (var chunk in ChunkList(joinTuples, chunkSize))
            {
                using var cmd = connection.Conn.CreateCommand();
                var conditions = new List<string>();
                for (int t = 0; t < chunk.Count; t++)
                {
                    var parts = new List<string>();
                    for (int r = 0; r < relationships.Count; r++)
                    {
                        var relationship = relationships[r];
                        // The tuple and relationship indexes make each parameter name unique
                        // within the command.
                        var paramName = $"{paramPrefix}key_{t}_{r}";
                        parts.Add(esc(relationship.ChildFieldExpression) + " = " + paramName);
                        AddParam(cmd, paramName, chunk[t][r]);
                    }
                    conditions.Add("(" + string.Join(" AND ", parts) + ")");
                }

                var selectColumns = string.Join(", ", relationships.Select(r => esc(r.ChildFieldExpression)));
                cmd.CommandText = $"\n                    SELECT {selectColumns}, COUNT(*)\n                    FROM {esc(childLevel.Level.SchemaName)}.{esc(childLevel.Level.TableName)}\n                    WHERE {string.Join(" OR ", conditions)}\n                    GROUP BY {selectColumns}";

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    object key;
                    // A single join column keys the result by its raw value, while composite joins
                    // use the same string key built for parents, so lookups must use the matching
                    // shape.
                    if (relationships.Count != 1)
                    {
                        key = BuildJoinTupleKey(Enumerable.Range(0, relationships.Count).Select(i => reader.GetValue(i)));
                    }
                    else
                    {
                        key = reader.GetValue(0);
                    }
                    // The count sits in the column after the join columns. Convert.ToInt32 accepts
                    // whatever numeric type the provider returns for COUNT(*).
                    var count = Convert.ToInt32(reader.GetValue(relationships.Count));
                    counts[key] = count;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetChildCountsAsync failed for template {TemplateKey} level {LevelKey} child level {ChildLevelKey} ({SchemaName}.{TableName})",
                templateKey, currentLevel.Level.LevelKey, childLevel.Level.LevelKey, childLevel.Level.SchemaName, childLevel.Level.TableName);
            // After logging, the exception is rethrown, so a failed query never looks like "no
            // children".
            throw;
        }

        return counts;
    }
}
