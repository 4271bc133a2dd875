/*
 * Reads and writes string settings by key through the shared AppDbContext, and uses those settings
 * to purge trash entries permanently. Reads look up the primary key; writes insert or update and
 * then save. TrashPurger reads the retention period, loads the soft-deleted items, and removes
 * those older than the cutoff in one save.
 */
using Microsoft.EntityFrameworkCore;
using PasswortSafe.Server.Data;

namespace PasswortSafe.Server.Services;

/// <summary>Key/Value-Einstellungen (Tabelle Settings).</summary>
public partial class SettingsService
{
    /// <summary>
    /// Shared by all methods; SaveChangesAsync in SetAsync also commits any other pending changes
    /// tracked by this context.
    /// </summary>
    private readonly AppDbContext _db;

    public SettingsService(AppDbContext db) => _db = db;

    /// <summary>Datenbank hinter den Einstellungen (Anbieter, Verbindung – für Sicherung und Migration).</summary>
    public Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade Database => _db.Database;

    /// <summary>Synchrones Lesen (für Eigenschaften, z. B. AdMatchSettingsService).</summary>
    public string? Get(string key, string? fallback = null) => _db.Settings.Find(key)?.Value ?? fallback;

    /// <summary>
    /// The fallback applies both when no row exists and when the stored value is null.
    /// </summary>
    public async Task<string?> GetAsync(string key, string? fallback = null)
    {
        var e = await _db.Settings.FindAsync(key);
        return e?.Value ?? fallback;
    }

    public async Task<bool> GetBoolAsync(string key, bool fallback)
    {
        var v = await GetAsync(key);
        // bool.TryParse ignores case, so "True" works; an unparsable or missing value returns the
        // fallback.
        return bool.TryParse(v, out var b) ? b : fallback;
    }

    public async Task SetAsync(string key, string value)
    {
        // Upsert: adds a new row when the key is missing, otherwise overwrites the value, then
        // saves immediately.
        var e = await _db.Settings.FindAsync(key);
        if (e is null)
        {
            _db.Settings.Add(new Setting { Key = key, Value = value });
        }
        else
        {
            e.Value = value;
        }
        await _db.SaveChangesAsync();
    }
}

/// <summary>
/// Endgültiges Löschen gelöschter Einträge (Papierkorb), deren
/// Papierkorb-Frist bereits abgelaufen ist. Frist = Settings
/// "Trash:RetentionDays" (Standard 90, begrenzt auf 0–365 Tage).
/// </summary>
public static class TrashPurger
{
    public static async Task<int> GetRetentionDaysAsync(SettingsService settings)
    {
        var v = await settings.GetAsync("Trash:RetentionDays", "90");
        // Examples: "400" becomes 365, "-5" becomes 0, and "abc" falls back to 90.
        return int.TryParse(v, out var d) ? Math.Clamp(d, 0, 365) : 90;
    }

    public static async Task<int> PurgeAsync(AppDbContext db, SettingsService settings, CancellationToken ct = default)
    {
        var days = await GetRetentionDaysAsync(settings);
        // With 0 days the cutoff is the current time, so every soft-deleted item becomes eligible.
        var cutoff = DateTimeOffset.UtcNow.AddDays(-days);
        // Loads all soft-deleted rows and compares the dates in memory.
        var vault = (await db.VaultItems.Where(i => i.DeletedAt != null).ToListAsync(ct)).Where(i => i.DeletedAt < cutoff).ToList();
        var dept = (await db.DepartmentItems.Where(i => i.DeletedAt != null).ToListAsync(ct)).Where(i => i.DeletedAt < cutoff).ToList();
        // Skips the save when nothing has expired.
        if (vault.Count == 0 && dept.Count == 0) return 0;
        db.VaultItems.RemoveRange(vault);
        db.DepartmentItems.RemoveRange(dept);
        await db.SaveChangesAsync(ct);
        // Returns the combined count removed from both tables.
        return vault.Count + dept.Count;
    }
}
