using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using PasswortSafe.Server.Data;
using PasswortSafe.Shared;

namespace PasswortSafe.Server.Services;

/// <summary>Startet den AD-Abgleich in einem eigenen Scope (z. B. auf Anforderung über die API).</summary>
public class SyncOrchestrator(IServiceScopeFactory scopes)
{
    public async Task<AdSyncResultDto> SyncActiveDirectoryAsync(AuthService auth)
    {
        using var scope = scopes.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<AdService>().SyncAsync();
    }
}

/// <summary>
/// Wartungsaufträge, die ein Administrator per Id anstoßen kann (Papierkorb-Bereinigung,
/// Datenbank-Sicherung).
/// </summary>
public class MaintenanceService(IServiceScopeFactory scopes) : IHostedService
{
    public static readonly Guid TrashPurgeJob = Guid.Parse("6f1a1c52-0d6e-4d57-9a55-2f2b8f0c0a01");
    public static readonly Guid BackupJob = Guid.Parse("6f1a1c52-0d6e-4d57-9a55-2f2b8f0c0a02");

    /// <summary>Führt den Auftrag aus; false bei unbekannter Id.</summary>
    public async Task<bool> RunJob(Guid id)
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var settings = scope.ServiceProvider.GetRequiredService<SettingsService>();
        if (id == TrashPurgeJob) await TrashPurger.PurgeAsync(db, settings);
        else if (id == BackupJob) await BackupRunner.RunWithRetentionAsync(db, settings);
        else return false;
        return true;
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>Entfernt Anhänge, deren Eintrag nicht mehr existiert (stündlich).</summary>
public class OrphanSweeper(IServiceScopeFactory scopes, ILogger<OrphanSweeper> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromHours(1));
        do
        {
            try
            {
                using var scope = scopes.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                var orphans = await db.Attachments.Where(a =>
                        (a.VaultItemId != null && !db.VaultItems.Any(i => i.Id == a.VaultItemId)) ||
                        (a.DepartmentItemId != null && !db.DepartmentItems.Any(i => i.Id == a.DepartmentItemId)))
                    .ToListAsync(stoppingToken);
                if (orphans.Count == 0) continue;
                db.Attachments.RemoveRange(orphans);
                await db.SaveChangesAsync(stoppingToken);
                log.LogInformation("Anhänge: {Count} verwaiste Anhänge entfernt.", orphans.Count);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { log.LogWarning(ex, "Anhänge: Aufräumen fehlgeschlagen."); }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}

/// <summary>Sicherung der SQLite-Datenbank in einen Ordner (Standard: backups im Datenordner).</summary>
public static class BackupRunner
{
    public static string ResolveDir(string? configured)
    {
        var dir = string.IsNullOrWhiteSpace(configured) ? PathHelper.DataFile("backups") : configured;
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Kopiert die laufende Datenbank (Online-Backup) und liefert den Dateinamen.</summary>
    public static string Run(AppDbContext db, string dir)
    {
        var file = Path.Combine(dir, $"passwortsafe-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss-fff}.db");
        using var source = new SqliteConnection(db.Database.GetConnectionString());
        using var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
        source.Open();
        source.BackupDatabase(target);
        return file;
    }

    /// <summary>Gespeicherte Anzahl aufbewahrter Sicherungen (Backup:Retention, Standard 30).</summary>
    public static async Task<int> RetentionAsync(SettingsService settings) =>
        int.TryParse(await settings.GetAsync("Backup:Retention", "30"), out var keep) ? keep : 30;

    /// <summary>Sichert in den eingestellten Ordner und behält die eingestellte Anzahl (wie /api/admin/backup/run).</summary>
    public static async Task RunWithRetentionAsync(AppDbContext db, SettingsService settings)
    {
        var dir = ResolveDir(await settings.GetAsync("Backup:Path", ""));
        Run(db, dir);
        ApplyRetention(dir, await RetentionAsync(settings));
    }

    /// <summary>Behält die neuesten <paramref name="keep"/> Sicherungen, ältere werden gelöscht.</summary>
    public static void ApplyRetention(string dir, int keep)
    {
        foreach (var old in Directory.GetFiles(dir, "passwortsafe-*.db").OrderByDescending(f => f, StringComparer.Ordinal).Skip(Math.Max(1, keep)))
            File.Delete(old);
    }
}

/// <summary>Zugriffsprüfungen (registriert, derzeit ohne eigene Aufrufer).</summary>
public class AccessService;

/// <summary>HTTP-Clients für ausgehende Verbindungen (registriert, derzeit ohne eigene Aufrufer).</summary>
public class OutboundHttpClientFactory;

/// <summary>Registrierter Parser-Kern (derzeit ohne eigene Aufrufer).</summary>
public class AmParseCore;
