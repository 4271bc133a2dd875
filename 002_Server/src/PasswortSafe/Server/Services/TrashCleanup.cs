/*
 * Runs in the background: it waits 45 seconds after start, runs a purge pass right away, and then
 * runs one every six hours until the host stops. Each pass opens its own DI scope to get the
 * database context and settings service and passes both to TrashPurger.PurgeAsync. The returned
 * count is logged only when it is positive, and a failed pass is logged as a warning without
 * ending the loop.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PasswortSafe.Server.Services;

/// <summary>
/// Hintergrunddienst: löscht alle sechs Stunden die Papierkorb-Einträge endgültig, deren
/// Aufbewahrungsfrist abgelaufen ist.
/// </summary>
public class TrashCleanup : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<TrashCleanup> _log;

    public TrashCleanup(IServiceScopeFactory scopeFactory, ILogger<TrashCleanup> log)
    {
        _scopeFactory = scopeFactory;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // If the host stops during the start delay, the service returns before any purge pass
        // runs.
        try { await Task.Delay(TimeSpan.FromSeconds(45), stoppingToken); } catch { return; }

        using var timer = new PeriodicTimer(TimeSpan.FromHours(6));
        do
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<Data.AppDbContext>();
                var settings = scope.ServiceProvider.GetRequiredService<SettingsService>();
                int removed = await TrashPurger.PurgeAsync(db, settings, stoppingToken);
                if (removed > 0) _log.LogInformation("Papierkorb: {Count} Einträge nach Ablauf der Aufbewahrungsfrist endgültig gelöscht.", removed);
            }
            catch (Exception ex) { _log.LogWarning(ex, "Papierkorb: automatisches Aufräumen fehlgeschlagen."); }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
