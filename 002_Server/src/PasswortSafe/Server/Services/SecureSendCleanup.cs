using Microsoft.EntityFrameworkCore;
using PasswortSafe.Server.Data;

namespace PasswortSafe.Server.Services;

/// <summary>
/// Hintergrundjob: entfernt abgelaufene [SecureSend]-Einträge (hart, ohne
/// Soft-Delete — ein abgelaufenes Geheimnis hat keinen Wert mehr). Läuft
/// einmal nach dem Start und dann alle 30 Minuten.
/// </summary>
public class SecureSendCleanup : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<SecureSendCleanup> _log;

    public SecureSendCleanup(IServiceScopeFactory scopeFactory, ILogger<SecureSendCleanup> log)
    {
        _scopeFactory = scopeFactory;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Kurz warten, damit der erste Lauf nicht das Anlaufen des Servers
        // verzögert.
        try { await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken); } catch { return; }

        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(30));
        // do/while runs the first cleanup right after the delay, then every 30 minutes.
        do
        {
            try
            {
                // A fresh scope per run, because the DbContext is scoped and this service is a
                // singleton.
                using var scope = _scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                var now = DateTimeOffset.UtcNow;
                // Der Zeitvergleich auf DateTimeOffset erfolgt im Speicher,
                // nicht in der Datenbank. Die Tabelle ist klein (Einmal-Geheimnisse).
                var all = await db.SecureSends.Where(s => s.ExpiresAt != null).ToListAsync(stoppingToken);
                // Entries with ExpiresAt equal to now are kept until the next run.
                var expired = all.Where(s => s.ExpiresAt < now).ToList();
                if (expired.Count > 0)
                {
                    db.SecureSends.RemoveRange(expired);
                    await db.SaveChangesAsync(stoppingToken);
                    _log.LogInformation("Sicherer Versand: {Count} abgelaufene Einträge entfernt.", expired.Count);
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Sicherer Versand: Aufräumen fehlgeschlagen.");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
