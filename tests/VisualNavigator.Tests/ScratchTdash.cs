using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using VisualNavigator.Services;
namespace VisualNavigator.Tests;
[Collection("app")]
public class ScratchTdash(AppFixture app)
{
    [Fact]
    public async Task Probe()
    {
        using var scope = app.Factory.Services.CreateScope();
        var cfg = scope.ServiceProvider.GetRequiredService<ConfigService>();
        var n = new VisualNavigator.ConfigModels.ConfigTileNote { TemplateKey = 999, LevelKey = 1, RecordKey = "x", UserKey = 1, NoteText = "probe" };
        await cfg.SaveTileNoteAsync(n);
        var log = $"key {n.NoteKey} exp {n.ExpiryDate:o}\n";
        log += string.Join(";", (await cfg.GetTileNotesAsync(999, 1, "x")).Select(x => $"{x.NoteKey} {x.ExpiryDate:o}")) + "\n";
        await cfg.ExtendTileNoteAsync(n.NoteKey);
        log += string.Join(";", (await cfg.GetTileNotesAsync(999, 1, "x")).Select(x => $"{x.NoteKey} {x.ExpiryDate:o}")) + "\n";
        await using var conn = new SqlConnection(app.ConfigConnection);
        await conn.OpenAsync();
        var r = await new SqlCommand("SELECT NoteKey, ExpiryDate, CAST(ExpiryDate AS NVARCHAR(50)) FROM dbo.Config_TileNotes WHERE TemplateKey = 999", conn).ExecuteReaderAsync();
        while (await r.ReadAsync()) log += $"{r[0]} {r[1]} {r[2]}\n";
        File.WriteAllText("/tmp/t-dash/probe.txt", log);
    }
}
