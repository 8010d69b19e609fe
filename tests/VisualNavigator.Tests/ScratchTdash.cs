using Microsoft.Extensions.DependencyInjection;
using VisualNavigator.Components.Pages.Reports;
using VisualNavigator.Services;
namespace VisualNavigator.Tests;
[Collection("app")]
public class ScratchTdash(AppFixture app)
{
    [Fact]
    public async Task Probe()
    {
        var seed = await TestData.EnsureAsync(app);
        using var ctx = new PageContext(app);
        await ctx.Get<ConfigService>().SaveTileNoteAsync(new() { TemplateKey = seed.TemplateKey, LevelKey = seed.StoreLevelKey, RecordKey = "2", UserKey = 1, NoteText = "probe note" });
        ctx.Get<TemplateStateService>().SetTemplate((await ctx.Get<ConfigService>().GetTemplateAsync(seed.TemplateKey))!);
        var a = ctx.Render<AlertSummaryReport>();
        var b = ctx.Render<IndicatorStatusReport>();
        var c = ctx.Render<NotesListReport>();
        await Task.Delay(3000);
        File.WriteAllText("/tmp/t-dash/alert.html", a.Markup);
        File.WriteAllText("/tmp/t-dash/ind.html", b.Markup);
        File.WriteAllText("/tmp/t-dash/notes.html", c.Markup);
    }
}
