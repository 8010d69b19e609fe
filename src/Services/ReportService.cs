namespace VisualNavigator.Services;

/// <summary>
/// Builds the Alert Summary report: every alert and OK result of a template's analyses, each with its
/// top-level record. The results are the dashboard's own rolled-up tile state for the top level.
/// </summary>
public class ReportService(DynamicDataService dynamicDataService)
{
    public async Task<List<ReportRow>> GetAlertReportAsync(int templateKey)
    {
        var levels = await dynamicDataService.GetTemplateLevelsAsync(templateKey);
        if (levels.Count == 0) return [];
        var top = levels[0];

        var rows = await dynamicDataService.GetRowsAsync(templateKey, top, null, null, null, levels.Count > 1 ? levels[1] : null);
        var states = await dynamicDataService.GetRolledUpTileStateAsync(templateKey, top, levels, rows);
        var titles = await dynamicDataService.GetRecordTitlesAsync(templateKey, top, states.Keys.ToList());

        var report = new List<ReportRow>();
        foreach (var row in rows)
        {
            var key = row.Fields.TryGetValue(top.PrimaryKeyField, out var pk) ? pk?.ToString() : null;
            if (key is null || !states.TryGetValue(key, out var state)) continue;
            var name = titles.TryGetValue(key, out var title) && !string.IsNullOrEmpty(title) ? title : key;
            foreach (var detail in state.AlertDetails.Concat(state.OkDetails))
                report.Add(new ReportRow { TopLevelRow = row, TopLevelName = name, Detail = detail });
        }
        return report;
    }
}
