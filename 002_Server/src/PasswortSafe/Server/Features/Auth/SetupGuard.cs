/*
 * Reads the setup state straight from the database. Setup counts as complete only when
 * Setup:Complete parses as true, as having an admin when any user is an admin, and as having mail
 * when Email:Server is not blank.
 */
using Microsoft.EntityFrameworkCore;
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Services;

namespace PasswortSafe.Server.Features.Auth;

/// <summary>Stand der Ersteinrichtung: abgeschlossen, Administrator vorhanden, Mailserver eingetragen.</summary>
public static class SetupGuard
{
    public static async Task<bool> IsCompleteAsync(AppDbContext db) =>
        bool.TryParse((await db.Settings.FindAsync(SettingsService.SetupCompleteKey))?.Value, out var done) && done;

    public static Task<bool> HasAdminAsync(AppDbContext db) => db.Users.AnyAsync(u => u.IsAdmin);

    public static async Task<bool> HasMailAsync(AppDbContext db) =>
        !string.IsNullOrWhiteSpace((await db.Settings.FindAsync("Email:Server"))?.Value);
}
