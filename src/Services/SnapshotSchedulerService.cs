/*
 * Hosted loop that, on each pass, opens a fresh service scope and loads snapshot definitions
 * through ConfigService. It asks SnapshotScheduleCalculator whether each active definition is due
 * and hands the due ones to SnapshotExecutionService. Configuration values supply the timings and
 * the earliest capture hour, with defaults when a key is absent.
 */
using System.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace VisualNavigator.Services;

// After a startup delay, checks every configured interval (hourly by default) and captures
// each active snapshot definition that is due. A failed capture is logged and is tried
// again on a later check.
public class SnapshotSchedulerService(
    IServiceScopeFactory scopeFactory,
    IConfiguration configuration,
    ErrorLogService errorLog) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Both values are read once when the service starts, so changing them takes effect only
        // after a restart. Missing keys give 30 seconds and 60 minutes.
        var delay = TimeSpan.FromSeconds(configuration.GetValue<int?>("Snapshots:StartupDelaySeconds") ?? 30);
        var interval = TimeSpan.FromMinutes(configuration.GetValue<int?>("Snapshots:CheckIntervalMinutes") ?? 60);

        // Cancellation during the startup wait ends the service before any capture runs.
        try { await Task.Delay(delay, stoppingToken); } catch (TaskCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Catching here keeps one failed pass, such as a definition load error, from ending
            // the loop, and the next pass still runs after the interval.
            try { await RunDueCapturesAsync(stoppingToken); }
            catch (Exception ex) { errorLog.Log("SnapshotScheduler", ex); }

            try { await Task.Delay(interval, stoppingToken); }
            catch (TaskCanceledException) { break; }
        }
    }

    private async Task RunDueCapturesAsync(CancellationToken ct)
    {
        // Read on every pass, unlike the timings, so a new hour applies without a restart. It is
        // compared with the local hour of now.
        var earliestHour = configuration.GetValue<int?>("Snapshots:EarliestCaptureHour") ?? 2;
        var now = DateTimeOffset.Now;

        // Each pass gets its own scoped ConfigService and SnapshotExecutionService, which are
        // disposed when the pass returns.
        using var scope = scopeFactory.CreateScope();
        var configService = scope.ServiceProvider.GetRequiredService<ConfigService>();
        var execution = scope.ServiceProvider.GetRequiredService<SnapshotExecutionService>();

        var definitions = await configService.GetSnapshotDefinitionsAsync();
        foreach (var def in definitions)
        {
            if (ct.IsCancellationRequested) break;
            if (!def.IsActive
                || !SnapshotScheduleCalculator.IsCaptureDue(def.Frequency, def.DayReference, now, def.LastCapturedAt, earliestHour)) continue;

            // Captures run one at a time in definition order. A result that is not a success is
            // logged and the loop continues, while an exception ends the pass and reaches the
            // catch in ExecuteAsync.
            var result = await execution.ExecuteSnapshotAsync(def.SnapshotKey, "Scheduler");
            if (!result.Success)
                errorLog.Log("SnapshotScheduler", $"Snapshot {def.SnapshotCode} capture failed: {result.Error}");
        }
    }
}
