using Microsoft.EntityFrameworkCore;
using PasswortSafe.Server.Data;

namespace PasswortSafe.Server.Services;

/// <summary>Führt fällige AD-Abgleich-Zeitpläne aus (Prüfung jede Minute).</summary>
public class SyncService(IServiceScopeFactory scopes, ILogger<SyncService> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The do-while runs one pass right at start-up and then one per timer tick.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        do
        {
            // A failed pass is logged and the loop goes on. Only cancellation ends the service.
            try { await RunDueAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException) { log.LogWarning(ex, "AD-Zeitplan: Lauf fehlgeschlagen."); }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    /// <summary>Startet jeden fälligen Zeitplan einmal und setzt seinen nächsten Termin.</summary>
    public async Task<int> RunDueAsync(CancellationToken ct = default)
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // One timestamp serves the whole pass. Every schedule gets the same LastRunAt, and its
        // next time is counted from the start of the pass.
        var now = DateTimeOffset.UtcNow;
        var due = await db.AdSyncSchedules.Where(s => s.NextRunAt <= now).ToListAsync(ct);
        foreach (var s in due)
        {
            // Backups before a run are taken only on SQLite. On other providers the flag has no
            // effect here.
            if (s.BackupBeforeRun && db.Database.IsSqlite())
                await BackupRunner.RunWithRetentionAsync(db, scope.ServiceProvider.GetRequiredService<SettingsService>());
            // A null OusCsv passes null to SyncAsync. Empty entries and surrounding spaces are
            // dropped; " a, ,b" gives ["a","b"].
            var result = await scope.ServiceProvider.GetRequiredService<AdService>()
                .SyncAsync(s.OusCsv?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            log.LogInformation("AD-Zeitplan {Id}: {Invited} neu, {Updated} aktualisiert, {Disabled} gesperrt.", s.Id, result.Invited, result.Updated, result.Disabled);
            s.LastRunAt = now;
            // A schedule of 2 h 30 min run at 10:00 is next due at 12:30. Overdue schedules run
            // once and are not caught up.
            s.NextRunAt = now.AddHours(s.IntervalHours).AddMinutes(s.IntervalMinutes);
        }
        // All schedules of a pass are saved together. If one run throws, no NextRunAt from this
        // pass is saved, and the schedules stay due for the next tick.
        await db.SaveChangesAsync(ct);
        return due.Count;
    }
}
