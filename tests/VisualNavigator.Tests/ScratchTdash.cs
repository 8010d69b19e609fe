using Microsoft.Extensions.DependencyInjection;
using VisualNavigator.Services;
namespace VisualNavigator.Tests;
[Collection("app")]
public class ScratchTdash(AppFixture app)
{
    [Fact]
    public async Task Probe()
    {
        var seed = await TestData.EnsureAsync(app);
        using var scope = app.Factory.Services.CreateScope();
        var dds = scope.ServiceProvider.GetRequiredService<DynamicDataService>();
        var levels = await dds.GetTemplateLevelsAsync(seed.TemplateKey);
        File.WriteAllText("/tmp/t-dash/probe.txt", $"levels {levels.Count}\n");
        var rows = await dds.GetRowsAsync(seed.TemplateKey, levels[0], null, null, null, levels[1]);
        File.AppendAllText("/tmp/t-dash/probe.txt", $"rows {rows.Count} {string.Join(",", rows.Select(r => string.Join("/", r.Fields.Values)))}\n");
    }
}
