/*
 * Serves the administration HTTP endpoints as static handlers. They cover settings and usage
 * statistics, a JSON export of the database tables, backup folder settings and restore, and the
 * HTTP port. They also handle user role changes, deletion and password resets, plus directory (AD)
 * configuration, synchronisation, browsing and greylist reports. Every public handler first awaits
 * CheckAdminAsync and returns its Deny result unchanged when it is set, so nothing else runs for
 * callers who are not active administrators. Handlers that get no database or principal as a
 * parameter take the caller's claim and scoped services from the current request through the
 * shared Accessor. Most directory calls go through DirectoryCallAsync, which turns their failures
 * into 400 responses.
 */
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Security;
using PasswortSafe.Server.Services;
using PasswortSafe.Shared;

namespace PasswortSafe.Server.Features.Admin;

/// <summary>
/// Verwaltungs- und Active-Directory-Routen (Program.AccountRoutes.cs). Die Routen sind ohne Gruppe gemappt:
/// jede Methode prüft selbst, ob der Aufrufer ein aktiver Administrator ist (401 ohne Anmeldung,
/// 403 sonst). Wo Program.AccountRoutes.cs keinen ClaimsPrincipal übergibt, kommen Aufrufer und weitere Dienste
/// aus dem HttpContext der Anfrage (IHttpContextAccessor, im Host zu registrieren).
/// </summary>
public static class AdminEndpointsService
{
    /// <summary>
    /// HttpContextAccessor keeps the current context in shared async-local storage, so this private
    /// instance sees the same request as the registered one; that is what lets these static methods
    /// reach the caller and the request's services.
    /// </summary>
    private static readonly HttpContextAccessor Accessor = new();

    /// <summary>
    /// Allowed values for Ad:MatchAttribute; SetAdMatchAttributeAsync compares case-insensitively
    /// but stores the spelling from this array.
    /// </summary>
    private static readonly string[] MatchAttributes = { "mail", "userPrincipalName", "sAMAccountName" };
    /// <summary>
    /// Reported unchanged by AdminGetMigrationCapsAsync; MigrationExportAsync only writes JSON.
    /// </summary>
    private static readonly string[] ExportFormats = { "json" };
    /// <summary>
    /// Names the same seven table sections that MigrationExportAsync writes, in camelCase as the
    /// Web serializer defaults name the export's properties.
    /// </summary>
    private static readonly string[] ExportContents =
        { "users", "settings", "vaultItems", "departments", "departmentMemberships", "departmentItems", "attachments" };

    /// <summary>
    /// Web defaults give camelCase names; IgnoreCycles writes a reference back to an object already
    /// being serialized as null instead of throwing, should loaded entities point at each other.
    /// </summary>
    private static readonly JsonSerializerOptions ExportJson = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
    };

    // ---------------- Zugriff ----------------

    /// <summary>Aufrufer aus dem Token; Administrator und aktiv, sonst 401/403 in Deny.</summary>
    private static async Task<(IResult? Deny, Guid CallerId)> CheckAdminAsync(AppDbContext? db = null, string? callerId = null)
    {
        // Outside a request HttpContext is null, so unless db and callerId are passed in, both
        // stay null and the result is 401.
        var http = Accessor.HttpContext;
        // An explicitly passed caller id takes precedence; the NameIdentifier claim is only read
        // when none was given.
        callerId ??= http?.User.FindFirstValue(ClaimTypes.NameIdentifier);
        db ??= http?.RequestServices.GetService<AppDbContext>();
        // A missing or non-GUID claim such as "abc" fails TryParse and yields 401 with Guid.Empty.
        if (db is null || !Guid.TryParse(callerId, out var uid))
            return (Results.Unauthorized(), Guid.Empty);
        // AsNoTracking keeps this check from attaching the caller entity to the context the
        // handler goes on to use and save.
        var caller = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == uid);
        if (caller is null)
            return (Results.Unauthorized(), Guid.Empty);
        // An existing account that is not an admin or is disabled gets 403, but its id is still
        // returned alongside the deny result.
        if (!caller.IsAdmin || !caller.Enabled)
            return (Results.Json(new ApiError("Nur für Administratoren."), statusCode: StatusCodes.Status403Forbidden), uid);
        return (null, uid);
    }

    /// <summary>Dienst aus dem Scope der laufenden Anfrage (nach bestandener Prüfung).</summary>
    private static T Service<T>() where T : notnull =>
        (Accessor.HttpContext ?? throw new InvalidOperationException("Keine laufende Anfrage.")).RequestServices.GetRequiredService<T>();

    /// <summary>
    /// Shared 400 response carrying the message as ApiError.
    /// </summary>
    private static IResult Bad(string message) => Results.BadRequest(new ApiError(message));

    /// <summary>Verzeichnis-Aufrufe: ein nicht erreichbares AD wird als 400 mit Meldung beantwortet.</summary>
    private static async Task<IResult> DirectoryCallAsync(Func<Task<IResult>> call)
    {
        // The await sits inside the try so exceptions thrown after the first suspension of the
        // directory call are caught too.
        try { return await call(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The exception message is passed to the client; cancellation is excluded by the
            // filter and propagates instead.
            return Bad("Verzeichnisabfrage fehlgeschlagen: " + ex.Message);
        }
    }

    // ---------------- Einstellungen / Auswertung ----------------

    public static async Task<IResult> AdminGetSettingsAsync(SettingsService settings)
    {
        // No database is passed, so the check resolves it from the request services.
        var (deny, _) = await CheckAdminAsync();
        if (deny != null) return deny;
        // Missing settings fall back to open registration true and auto-check false;
        // RememberMaxHours falls back to 8 when absent or not an integer, e.g. a stored "abc"
        // gives 8.
        return Results.Ok(new AdminSettingsDto(
            await settings.GetBoolAsync("Auth:AllowOpenRegistration", true),
            int.TryParse(await settings.GetAsync("Auth:RememberMaxHours", "8"), out var hours) ? hours : 8,
            await TrashPurger.GetRetentionDaysAsync(settings),
            await settings.GetBoolAsync("Update:AutoCheck", false)));
    }

    /// <summary>
    /// Both ranges are validated before the first write, so a rejected request changes none of the
    /// four settings.
    /// </summary>
    public static async Task<IResult> AdminPostSettingsAsync(SettingsService settings, AdminSettingsDto req)
    {
        var (deny, _) = await CheckAdminAsync();
        if (deny != null) return deny;
        // 0 Stunden schaltet "angemeldet bleiben" ab; die Papierkorb-Frist begrenzt TrashPurger ebenso auf 0–365.
        if (req.RememberMaxHours is < 0 or > 720)
            return Bad("Die maximale Anmeldedauer muss zwischen 0 und 720 Stunden liegen.");
        // Example: 366 days is rejected here, while 0 and 365 pass.
        if (req.TrashRetentionDays is < 0 or > 365)
            return Bad("Die Papierkorb-Frist muss zwischen 0 und 365 Tagen liegen.");

        // Values are stored as strings; bools become "True"/"False" and numbers their
        // invariant-looking ToString form.
        await settings.SetAsync("Auth:AllowOpenRegistration", req.AllowOpenRegistration.ToString());
        await settings.SetAsync("Auth:RememberMaxHours", req.RememberMaxHours.ToString());
        await settings.SetAsync("Trash:RetentionDays", req.TrashRetentionDays.ToString());
        await settings.SetAsync("Update:AutoCheck", req.UpdateAutoCheck.ToString());
        return Results.NoContent();
    }

    /// <summary>
    /// The injected context is handed to the check, so it does not need the request's service
    /// provider.
    /// </summary>
    public static async Task<IResult> AdminGetAnalyticsAsync(AppDbContext db, SettingsService settings)
    {
        var (deny, _) = await CheckAdminAsync(db);
        if (deny != null) return deny;

        // Only the flag columns are loaded; the counts below are then taken in memory from this
        // one list.
        var users = await db.Users.AsNoTracking()
            .Select(u => new { u.Enabled, u.IsAdmin, u.IsApproved, u.TwoFactorEnabled, u.AdManaged }).ToListAsync();
        var items = await db.VaultItems.AsNoTracking()
            .Select(i => new { i.Type, Trashed = i.DeletedAt != null }).ToListAsync();
        var deptTrashed = await db.DepartmentItems.AsNoTracking().Select(i => i.DeletedAt != null).ToListAsync();
        // Ablaufzeiten werden im Speicher verglichen (SQLite speichert DateTimeOffset als Zahl).
        var now = DateTimeOffset.UtcNow;
        // A send with no expiry counts as active, as does one expiring after now.
        var activeSends = (await db.SecureSends.AsNoTracking().Select(s => s.ExpiresAt).ToListAsync())
            .Count(e => e == null || e > now);

        // Trashed items are excluded; a type value defined in VaultItemType is keyed by its name,
        // an undefined one such as 99 by its number "99".
        var byType = items.Where(i => !i.Trashed)
            .GroupBy(i => Enum.IsDefined((VaultItemType)i.Type) ? ((VaultItemType)i.Type).ToString() : i.Type.ToString())
            .ToDictionary(g => g.Key, g => g.Count());

        // Argument order must match the AdminAnalyticsDto constructor: user counts, personal
        // items, departments and their items, sends, retention, then the per-type map.
        return Results.Ok(new AdminAnalyticsDto(
            users.Count,
            users.Count(u => u.Enabled),
            users.Count(u => u.IsAdmin),
            users.Count(u => !u.IsApproved),
            users.Count(u => u.TwoFactorEnabled),
            users.Count(u => u.AdManaged),
            items.Count(i => !i.Trashed),
            items.Count(i => i.Trashed),
            await db.Departments.CountAsync(),
            deptTrashed.Count(t => !t),
            deptTrashed.Count(t => t),
            activeSends,
            await TrashPurger.GetRetentionDaysAsync(settings),
            byType));
    }

    // ---------------- Migration ----------------

    private static string ProviderOf(SettingsService settings) =>
        settings.Database.IsSqlite() ? "Sqlite"
        : settings.Database.IsSqlServer() ? "SqlServer"
        : settings.Database.ProviderName ?? "";

    /// <summary>Was der Migrations-Export kann: Datenbank-Anbieter, Formate und Inhalte.</summary>
    public static async Task<IResult> AdminGetMigrationCapsAsync(SettingsService settings)
    {
        // The provider string is "Sqlite" or "SqlServer" for those providers, else EF's provider
        // name or an empty string.
        var (deny, _) = await CheckAdminAsync();
        if (deny != null) return deny;
        return Results.Ok(new MigrationCapsDto(ProviderOf(settings), ExportFormats, ExportContents));
    }

    /// <summary>
    /// Export aller Konten, Einstellungen und Einträge als JSON-Datei. Verschlüsselte Werte (Tresor-Daten,
    /// Schlüssel, geschützte Einstellungen) bleiben der Geheimtext, der gespeichert ist.
    /// </summary>
    public static async Task<IResult> MigrationExportAsync(SettingsService settings, AppDbContext db)
    {
        // The injected context is passed to the check and then read for all seven tables.
        var (deny, _) = await CheckAdminAsync(db);
        if (deny != null) return deny;

        // Taken once so the exportedAt field and the file name carry the same UTC instant.
        var now = DateTimeOffset.UtcNow;
        // Anonymous object whose properties serialize as format, version, provider, exportedAt and
        // the camelCase table arrays, matching ExportContents.
        var export = new
        {
            Format = "passcircle-export",
            Version = 1,
            Provider = ProviderOf(settings),
            ExportedAt = now,
            Users = await db.Users.AsNoTracking().ToListAsync(),
            Settings = await db.Settings.AsNoTracking().ToListAsync(),
            VaultItems = await db.VaultItems.AsNoTracking().ToListAsync(),
            Departments = await db.Departments.AsNoTracking().ToListAsync(),
            DepartmentMemberships = await db.DepartmentMemberships.AsNoTracking().ToListAsync(),
            DepartmentItems = await db.DepartmentItems.AsNoTracking().ToListAsync(),
            Attachments = await db.Attachments.AsNoTracking().ToListAsync(),
        };
        // The whole export is built as one byte array in memory; the file name uses the UTC stamp
        // in yyyyMMdd-HHmmss form.
        return Results.File(JsonSerializer.SerializeToUtf8Bytes(export, ExportJson), "application/json",
            $"passcircle-export-{now:yyyyMMdd-HHmmss}.json");
    }

    // ---------------- Sicherung ----------------

    /// <summary>Sicherungsdateien, wie BackupRunner sie anlegt (neueste zuerst).</summary>
    private static IEnumerable<string> BackupFiles(string dir) =>
        Directory.GetFiles(dir, "passwortsafe-*.db").OrderByDescending(f => f, StringComparer.Ordinal);

    /// <summary>
    /// An empty Backup:Path means the default folder that BackupRunner.ResolveDir picks.
    /// </summary>
    public static async Task<IResult> AdminGetBackupAsync(SettingsService settings)
    {
        var (deny, _) = await CheckAdminAsync();
        if (deny != null) return deny;
        // Read raw so the stored value can be shown as entered.
        var path = await settings.GetAsync("Backup:Path", "");
        string? resolved;
        // Ein nicht (mehr) anlegbarer Ordner soll die Anzeige nicht verhindern, damit er korrigiert werden kann.
        try { resolved = BackupRunner.ResolveDir(path); }
        catch (Exception) { resolved = null; }
        // A blank stored path is reported as null, and a folder ResolveDir could not resolve as an
        // empty string, so the form still loads.
        return Results.Ok(new BackupSettingsDto(string.IsNullOrWhiteSpace(path) ? null : path, resolved ?? "",
            await BackupRunner.RetentionAsync(settings)));
    }

    /// <summary>
    /// Validates retention and the optional folder before storing both settings.
    /// </summary>
    public static async Task<IResult> AdminPostBackup(SettingsService settings, SaveBackupSettingsRequest req)
    {
        var (deny, _) = await CheckAdminAsync();
        if (deny != null) return deny;
        // Retention must keep at least one backup; 0 and 366 are rejected.
        if (req.Retention is < 1 or > 365)
            return Bad("Die Anzahl aufbewahrter Sicherungen muss zwischen 1 und 365 liegen.");

        // Leer = Standardordner "backups" im Datenordner.
        var path = req.Path?.Trim() ?? "";
        // An empty path skips the checks and resets to the default folder.
        if (path.Length > 0)
        {
            // Relative paths such as "backups" are rejected here before ResolveDir is tried.
            if (!Path.IsPathFullyQualified(path))
                return Bad("Bitte einen absoluten Pfad für den Sicherungsordner angeben.");
            // ResolveDir is called only for its check; its result is discarded and its exception
            // message becomes the 400 text.
            try { BackupRunner.ResolveDir(path); }
            catch (Exception ex) { return Bad("Der Sicherungsordner kann nicht angelegt werden: " + ex.Message); }
        }

        // The trimmed path is stored, so surrounding spaces never reach the setting.
        await settings.SetAsync("Backup:Path", path);
        await settings.SetAsync("Backup:Retention", req.Retention.ToString());
        return Results.NoContent();
    }

    /// <summary>
    /// Lists the resolved folder's backup files with name, size and last write time.
    /// </summary>
    public static async Task<IResult> AdminGetBackupListAsync(SettingsService settings)
    {
        var (deny, _) = await CheckAdminAsync();
        if (deny != null) return deny;
        // Assigned inside the try; a failing resolve returns 400 before the folder is listed.
        string dir;
        try { dir = BackupRunner.ResolveDir(await settings.GetAsync("Backup:Path", "")); }
        catch (Exception ex) { return Bad("Der Sicherungsordner ist nicht erreichbar: " + ex.Message); }
        // The files come newest first in BackupFiles' descending ordinal name order;
        // LastWriteTimeUtc is wrapped with a zero offset so the time is sent as UTC.
        return Results.Ok(BackupFiles(dir).Select(f => new FileInfo(f))
            .Select(f => new BackupFileDto(f.Name, f.Length, new DateTimeOffset(f.LastWriteTimeUtc, TimeSpan.Zero)))
            .ToList());
    }

    /// <summary>
    /// Stellt eine Sicherung aus der Liste wieder her: per SQLite-Online-Backup IN die laufende Datenbankdatei,
    /// die der Server danach liest. Angenommen werden nur Namen aus der Liste (kein Pfad).
    /// </summary>
    public static async Task<IResult> AdminRestoreBackupAsync(SettingsService settings, RestoreRequest req)
    {
        var (deny, _) = await CheckAdminAsync();
        if (deny != null) return deny;
        // Restoring relies on SqliteConnection.BackupDatabase, so any other provider gets 400
        // before the folder is touched.
        if (!settings.Database.IsSqlite())
            return Bad("Wiederherstellung über die Oberfläche wird nur für SQLite unterstützt.");

        string dir;
        try { dir = BackupRunner.ResolveDir(await settings.GetAsync("Backup:Path", "")); }
        catch (Exception ex) { return Bad("Der Sicherungsordner ist nicht erreichbar: " + ex.Message); }
        // The requested name must equal a listed file name exactly and case-sensitively, so a
        // value containing a directory part or different casing matches nothing and yields 404.
        var file = BackupFiles(dir).FirstOrDefault(f => string.Equals(Path.GetFileName(f), req.Name, StringComparison.Ordinal));
        if (file is null)
            return Results.NotFound(new ApiError("Sicherung nicht gefunden."));

        try
        {
            // Read-only and unpooled, so the backup file is opened without write access and its
            // connection is fully closed when disposed.
            using var source = new SqliteConnection(new SqliteConnectionStringBuilder
            { DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            source.Open();
            // Vor dem Überschreiben prüfen, dass die Datei eine PassCircle-Datenbank ist.
            using (var check = source.CreateCommand())
            {
                // The presence of a Users table is the only test that the file is a database of
                // this application.
                check.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'Users'";
                // A count of 0 returns 400 before the live database is opened, so a foreign file
                // overwrites nothing.
                if (Convert.ToInt64(check.ExecuteScalar()) == 0)
                    return Bad("Die Datei ist keine PassCircle-Sicherung.");
            }
            // Uses the connection string of the running EF context, so the target is the live
            // database file.
            using var live = new SqliteConnection(settings.Database.GetConnectionString());
            // Copies the backup's pages into the live database, replacing its contents in place.
            source.BackupDatabase(live);
        }
        catch (SqliteException ex)
        {
            // Only SQLite errors become 400; other exceptions propagate.
            return Bad("Wiederherstellung fehlgeschlagen: " + ex.Message);
        }
        // Responds with the bare file name of the restored backup.
        return Results.Ok(new ValueResponse<string>(Path.GetFileName(file)));
    }

    // ---------------- HTTP-Zugang ----------------

    /// <summary>Speichert den HTTP-Port (Server:HttpPort); wirksam beim nächsten Start des Servers.</summary>
    public static async Task<IResult> AdminPostHttpPortAsync(string port, SettingsService settings)
    {
        // The port is stored only; the returned settings reflect what was saved.
        var (deny, _) = await CheckAdminAsync();
        if (deny != null) return deny;
        // Example: "0", "70000" and "80a" are rejected; "8080" is stored as 8080.
        if (!int.TryParse(port, out var p) || p is < 1 or > 65535)
            return Bad("Ungültiger Port (1–65535).");
        await settings.SetAsync("Server:HttpPort", p.ToString());
        // Returns the HTTP settings as SettingsService now reports them.
        return Results.Ok(await settings.GetHttpSettingsAsync());
    }

    // ---------------- Benutzer ----------------

    /// <summary>Schaltet die Administratorrolle um; niemand entzieht sie sich selbst, der letzte Admin bleibt.</summary>
    public static async Task<IResult> SetUserRoleAsync(Guid id, ClaimsPrincipal principal, AppDbContext db, SettingsService settings)
    {
        // The caller id comes from the passed principal, and the injected context serves both the
        // check and the change.
        var (deny, me) = await CheckAdminAsync(db, principal.FindFirstValue(ClaimTypes.NameIdentifier));
        if (deny != null) return deny;
        // FindAsync returns a tracked entity, so the toggle below is saved by SaveChangesAsync.
        var user = await db.Users.FindAsync(id);
        if (user is null) return Results.NotFound();

        // The guards apply only when removing the role; granting it is never blocked.
        if (user.IsAdmin)
        {
            if (user.Id == me)
                return Bad("Du kannst dir die Administratorrolle nicht selbst entziehen.");
            // The count includes disabled admins; with two admins, demoting the other one passes
            // since the count is 2.
            if (await db.Users.CountAsync(u => u.IsAdmin) <= 1)
                return Bad("Der letzte Administrator muss erhalten bleiben.");
        }
        // Toggles the flag, and the response reports the new value.
        user.IsAdmin = !user.IsAdmin;
        await db.SaveChangesAsync();
        return Results.Ok(new ValueResponse<bool>(user.IsAdmin));
    }

    /// <summary>
    /// Löscht ein Konto mit seinen persönlichen Einträgen (samt Anhängen und Greylist-Treffern), Mitgliedschaften,
    /// Versand-Links, Sitzungen (Refresh-Token), Postfach und Prüfvermerken. Das Verwaltungsprotokoll bleibt.
    /// </summary>
    public static async Task<IResult> DeleteUser(Guid id, AppDbContext db)
    {
        // Self-deletion and removing the last admin are both refused before anything is deleted.
        var (deny, me) = await CheckAdminAsync(db);
        if (deny != null) return deny;
        var user = await db.Users.FindAsync(id);
        if (user is null) return Results.NotFound();
        if (user.Id == me)
            return Bad("Das eigene Konto kann hier nicht gelöscht werden.");
        // Same last-admin rule as SetUserRoleAsync, counting every admin whether enabled or not.
        if (user.IsAdmin && await db.Users.CountAsync(u => u.IsAdmin) <= 1)
            return Bad("Der letzte Administrator kann nicht gelöscht werden.");

        // If any step throws, disposing the uncommitted transaction rolls back the bulk deletes
        // already executed.
        await using var tx = await db.Database.BeginTransactionAsync();
        // This query is not executed here; it is embedded as a subquery in the next two deletes,
        // which therefore must run before the user's vault items are removed.
        var itemIds = db.VaultItems.Where(i => i.UserId == id).Select(i => i.Id);
        // Attachments hang off the user's personal items, so they go first.
        await db.Attachments.Where(a => a.VaultItemId != null && itemIds.Contains(a.VaultItemId.Value)).ExecuteDeleteAsync();
        // Only personal-item hits, i.e. those without a department, belong to this user's items.
        await db.GreylistedHits.Where(h => h.DepartmentId == null && itemIds.Contains(h.VaultItemId)).ExecuteDeleteAsync();
        await db.VaultItems.Where(i => i.UserId == id).ExecuteDeleteAsync();
        await db.DepartmentMemberships.Where(m => m.UserId == id).ExecuteDeleteAsync();
        await db.SecureSends.Where(s => s.UserId == id).ExecuteDeleteAsync();
        await db.RefreshTokens.Where(t => t.UserId == id).ExecuteDeleteAsync();
        // Removes the posts the user received, not the ones the user sent.
        await db.Posts.Where(p => p.ReceiverUserId == id).ExecuteDeleteAsync();
        // Removes the audit entries addressed to the user.
        await db.UserAudits.Where(a => a.ReceiverId == id).ExecuteDeleteAsync();
        // The account row is removed last, after every dependent row deleted above.
        db.Users.Remove(user);
        await db.SaveChangesAsync();
        // Commit makes all deletions and the account removal visible together.
        await tx.CommitAsync();
        return Results.NoContent();
    }

    /// <summary>
    /// Setzt ein vorläufiges Master-Passwort: der Client schickt dessen Hash und das damit neu verschlüsselte
    /// Schlüsselmaterial; gespeichert wird der Hash per ServerPasswordHasher.
    /// </summary>
    public static async Task<IResult> AdminResetPasswordAsync(Guid id, AdminResetPasswordRequest req, AppDbContext db,
        ServerPasswordHasher hasher)
    {
        // The caller's id is kept to block resetting one's own password.
        var (deny, me) = await CheckAdminAsync(db);
        if (deny != null) return deny;
        // All three values are required; KdfIterations of 0 or less is rejected before the user
        // lookup.
        if (string.IsNullOrWhiteSpace(req.MasterPasswordHash) || string.IsNullOrWhiteSpace(req.ProtectedSymmetricKey) || req.KdfIterations <= 0)
            return Bad("Passwort-Hash, Tresor-Schlüssel und KDF-Iterationen sind erforderlich.");
        var user = await db.Users.FindAsync(id);
        if (user is null) return Results.NotFound();
        // Own password changes go through the account page, not this reset.
        if (user.Id == me)
            return Bad("Das eigene Master-Passwort bitte unter „Konto“ ändern.");
        // Accounts authenticating against the directory have no local master password to reset.
        if (user.AdAuth)
            return Bad("Dieses Konto meldet sich über Active Directory an – das Passwort wird im AD verwaltet.");

        // The hash the client derived is hashed again by ServerPasswordHasher before storage.
        user.MasterPasswordHashStored = hasher.Hash(req.MasterPasswordHash);
        user.ProtectedSymmetricKey = req.ProtectedSymmetricKey;
        user.KdfIterations = req.KdfIterations;
        // The key pair is optional; a null field leaves the stored value as it was.
        if (req.ProtectedPrivateKey != null) user.ProtectedPrivateKey = req.ProtectedPrivateKey;
        if (req.PublicKey != null) user.PublicKey = req.PublicKey;
        await db.SaveChangesAsync();
        return Results.NoContent();
    }

    // ---------------- Active Directory: Konfiguration ----------------

    /// <summary>AD-Konfiguration (AdService.GetConfigAsync); das Bind-Passwort wird nie ausgeliefert.</summary>
    public static async Task<IResult> GetAdConfigAsync(SettingsService settings)
    {
        // AdService is taken from the request scope after the check has passed.
        var (deny, _) = await CheckAdminAsync();
        if (deny != null) return deny;
        return Results.Ok(await Service<AdService>().GetConfigAsync());
    }

    /// <summary>Speichert die AD-Konfiguration (AdService.SaveConfigAsync: Bind-Passwort geschützt abgelegt).</summary>
    public static async Task<IResult> SaveAdConfigAsync(SettingsService settings, SaveAdConfigRequest req)
    {
        // Saves through AdService, then returns the freshly read configuration rather than echoing
        // the request.
        var (deny, _) = await CheckAdminAsync();
        if (deny != null) return deny;
        var ad = Service<AdService>();
        await ad.SaveConfigAsync(req);
        return Results.Ok(await ad.GetConfigAsync());
    }

    /// <summary>Gespeicherte Konfiguration als Anfrage (NewPassword null = gespeichertes Bind-Passwort).</summary>
    private static async Task<SaveAdConfigRequest> StoredRequestAsync(AdService ad)
    {
        // Rebuilds a request from the stored configuration; NewPassword is left null so the stored
        // bind password is used.
        var c = await ad.GetConfigAsync();
        return new SaveAdConfigRequest(c.Enabled, c.Host, c.Port, c.UseSsl, c.BaseDn, c.AuthMode, c.BindUser, null,
            c.SelectedOuDns, c.AuthUsers);
    }

    /// <summary>Verbindungstest mit Erkennung der Basis-DN – mit den eingegebenen oder den gespeicherten Werten.</summary>
    public static async Task<IResult> DiscoverForestAsync(AdService ad, SaveAdConfigRequest? req)
    {
        // A null request body means the test runs with the stored configuration.
        var (deny, _) = await CheckAdminAsync();
        if (deny != null) return deny;
        // The stored configuration is read inside the wrapped call, so its failures also become
        // 400.
        return await DirectoryCallAsync(async () => Results.Ok(await ad.TestAsync(req ?? await StoredRequestAsync(ad))));
    }

    // ---------------- Active Directory: Abgleich ----------------

    public static async Task<IResult> GetAdSync(AdService ad)
    {
        // Reports the sync state and the 50 newest log entries by start time.
        var (deny, _) = await CheckAdminAsync();
        if (deny != null) return deny;
        // AdSyncStateService holds the running flag and last result shared across requests.
        var state = Service<AdSyncStateService>();
        var log = await Service<AppDbContext>().AdSyncLogs.AsNoTracking()
            .OrderByDescending(l => l.At).Take(50).ToListAsync();
        return Results.Ok(new AdSyncStatusDto(ad.Provider, state.Running, state.LastRun, log));
    }

    /// <summary>
    /// Startet den Abgleich (AdService.SyncAsync, gespeicherte OU-Auswahl) oder – mit Preview – nur die
    /// Vorschau der in der Anfrage gewählten OUs (AdService.PreviewAsync).
    /// </summary>
    public static async Task<IResult> AdminAdSync(SaveAdConfigRequest? req, AdService ad)
    {
        // The caller's id is recorded as StartedBy in the sync log.
        var (deny, me) = await CheckAdminAsync();
        if (deny != null) return deny;
        // Preview only reads the directory, so it skips the running-state lock and writes no log.
        if (req?.Preview == true)
            return await DirectoryCallAsync(async () => Results.Ok(await ad.PreviewAsync(req.SelectedOuDns)));

        var state = Service<AdSyncStateService>();
        // Only one sync may run at a time; a second request gets 409 while TryBegin reports one in
        // progress.
        if (!state.TryBegin())
            return Results.Conflict(new ApiError("Ein AD-Abgleich läuft bereits."));

        // The same scoped context that SyncAsync may have used is reused here for the log entry.
        var db = Service<AppDbContext>();
        AdSyncResultDto result;
        try
        {
            // The base URL is built from the incoming request's scheme and host, ending with a
            // slash.
            var request = Accessor.HttpContext!.Request;
            result = await ad.SyncAsync(requestBaseUrl: $"{request.Scheme}://{request.Host}/");
        }
        catch (Exception ex)
        {
            // Nicht gespeicherte Änderungen des abgebrochenen Laufs verwerfen, nur das Protokoll schreiben.
            db.ChangeTracker.Clear();
            // A failed run is reported as zero counts plus the exception message, and still
            // logged.
            result = new AdSyncResultDto(0, 0, 0, 0, ex.Message, new());
        }

        // Writing the log is wrapped so that a failure here still reaches the finally block.
        try
        {
            db.AdSyncLogs.Add(new AdSyncLogEntry
            {
                StartedBy = me, Invited = result.Invited, Updated = result.Updated,
                Disabled = result.Disabled, Skipped = result.Skipped, Error = result.Error,
            });
            // Because the tracker was cleared on failure, this save writes only the log entry.
            await db.SaveChangesAsync();
        }
        finally
        {
            // Complete runs even if saving the log throws, so the running flag set by TryBegin is
            // released.
            state.Complete(result);
        }
        return Results.Ok(result);
    }

    /// <summary>
    /// Deletes every sync log row with one bulk statement, without loading them.
    /// </summary>
    public static async Task<IResult> AdminDeleteLog(AppDbContext db)
    {
        var (deny, _) = await CheckAdminAsync(db);
        if (deny != null) return deny;
        await db.AdSyncLogs.ExecuteDeleteAsync();
        return Results.NoContent();
    }

    // ---------------- Greylist ----------------

    public static async Task<IResult> AdminGetGreylistAsync(AdService ad)
    {
        var (deny, _) = await CheckAdminAsync();
        if (deny != null) return deny;
        var db = Service<AppDbContext>();

        // All hits are loaded first, then names and owners are fetched in batches instead of once
        // per hit.
        var hits = await db.GreylistedHits.AsNoTracking().ToListAsync();
        // Hits without a department refer to personal vault items, the others to department items.
        var personalIds = hits.Where(h => h.DepartmentId == null).Select(h => h.VaultItemId).ToList();
        var deptItemIds = hits.Where(h => h.DepartmentId != null).Select(h => h.VaultItemId).ToList();
        var personal = await db.VaultItems.AsNoTracking().Where(i => personalIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, i => new { i.Name, i.UserId });
        var deptItems = await db.DepartmentItems.AsNoTracking().Where(i => deptItemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, i => i.Name);
        // Owner ids come from the hits themselves and from the owners of the personal items,
        // deduplicated.
        var userIds = hits.Where(h => h.UserId != null).Select(h => h.UserId!.Value)
            .Concat(personal.Values.Select(p => p.UserId)).Distinct().ToList();
        var emails = await db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.Email);
        var deptIds = hits.Where(h => h.DepartmentId != null).Select(h => h.DepartmentId!.Value).Distinct().ToList();
        var deptNames = await db.Departments.AsNoTracking().Where(d => deptIds.Contains(d.Id)).ToDictionaryAsync(d => d.Id, d => d.Name);

        // Besitzer: bei Abteilungseinträgen die Abteilung, sonst das Konto des persönlichen Eintrags.
        var list = hits.OrderByDescending(h => h.CreatedAt).Select(h =>
        {
            // Department hits show the department item's name and the department name as owner.
            if (h.DepartmentId is Guid deptId)
                return new GreylistHitDto(h.Id, h.VaultItemId, deptId, deptItems.GetValueOrDefault(h.VaultItemId),
                    deptNames.GetValueOrDefault(deptId), h.Status, h.Reason, h.CreatedAt);
            // Missing items or accounts give null name or owner instead of failing.
            var item = personal.GetValueOrDefault(h.VaultItemId);
            // The hit's own user id takes precedence over the item owner's.
            var owner = h.UserId ?? item?.UserId;
            return new GreylistHitDto(h.Id, h.VaultItemId, null, item?.Name,
                owner is Guid o ? emails.GetValueOrDefault(o) : null, h.Status, h.Reason, h.CreatedAt);
        }).ToList();
        return Results.Ok(list);
    }

    /// <summary>Entfernt einen Greylist-Eintrag (der Tresor-Eintrag selbst bleibt unberührt).</summary>
    public static async Task<IResult> AdminDeleteGreylistHitAsync(Guid id, AdService ad, string? adminId)
    {
        // The caller id is taken from the adminId parameter rather than from the request claim.
        var (deny, _) = await CheckAdminAsync(callerId: adminId);
        if (deny != null) return deny;
        var db = Service<AppDbContext>();
        // Only the hit is removed; the vault item it points to is unchanged.
        var hit = await db.GreylistedHits.FindAsync(id);
        if (hit is null) return Results.NotFound();
        db.GreylistedHits.Remove(hit);
        await db.SaveChangesAsync();
        return Results.NoContent();
    }

    // ---------------- Active Directory: Verzeichnis ----------------

    /// <summary>Attribut, über das AD-Benutzer den Konten zugeordnet werden (Ad:MatchAttribute).</summary>
    public static async Task<IResult> SetAdMatchAttributeAsync(SetAdMatchAttributeRequest req, SettingsService settings)
    {
        var (deny, _) = await CheckAdminAsync();
        if (deny != null) return deny;
        // Trimmed and compared case-insensitively, e.g. " MAIL " matches and "mail" is stored;
        // null matches nothing.
        var attr = MatchAttributes.FirstOrDefault(a => a.Equals(req.MatchAttribute?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (attr is null)
            return Bad("Unbekanntes Zuordnungsattribut (erlaubt: " + string.Join(", ", MatchAttributes) + ").");
        await settings.SetAsync("Ad:MatchAttribute", attr);
        return Results.Ok(new ValueResponse<string>(attr));
    }

    /// <summary>Eine Ebene des Verzeichnisbaums: ohne DN die oberste Ebene, sonst die direkten Unter-OUs.</summary>
    public static async Task<IResult> BrowseAsync(AdService ad, BrowseRequest? req)
    {
        // The whole OU list is fetched and then filtered in memory.
        var (deny, _) = await CheckAdminAsync();
        if (deny != null) return deny;
        return await DirectoryCallAsync(async () =>
        {
            var ous = await ad.ListOusAsync();
            if (string.IsNullOrWhiteSpace(req?.Dn))
            {
                // A DN set ignoring case, used to tell which OUs have their parent in the list.
                var dns = ous.Select(o => o.Dn).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // The top level is every OU without a parent or whose parent is not itself in the
                // list.
                return Results.Ok(ous.Where(o => o.ParentDn == null || !dns.Contains(o.ParentDn)).ToList());
            }
            // Direct children only, matched on ParentDn ignoring case with the trimmed DN.
            return Results.Ok(ous.Where(o => string.Equals(o.ParentDn, req.Dn.Trim(), StringComparison.OrdinalIgnoreCase)).ToList());
        });
    }

    /// <summary>Verschachtelter OU-Baum aus der flachen Liste (über ParentDn); mit DN nur dessen Teilbaum.</summary>
    public static async Task<IResult> OuTreeAsync(AdService ad, BrowseRequest? req)
    {
        var (deny, _) = await CheckAdminAsync();
        if (deny != null) return deny;
        return await DirectoryCallAsync(async () =>
        {
            var ous = await ad.ListOusAsync();
            // The same root rule as BrowseAsync; an OU whose parent is missing becomes a root.
            var dns = ous.Select(o => o.Dn).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Groups OUs by parent DN so each node finds its children by lookup.
            var children = ous.Where(o => o.ParentDn != null && dns.Contains(o.ParentDn))
                .ToLookup(o => o.ParentDn!, StringComparer.OrdinalIgnoreCase);
            // Recursive local function: builds a node and its whole subtree; an OU without
            // children gets an empty list.
            AdOuNodeDto Node(AdOuDto o) => new(o.Dn, o.Name, children[o.Dn].Select(Node).ToList());

            // Without a DN all roots are built; with one, only the OU with that DN and its
            // subtree.
            var roots = string.IsNullOrWhiteSpace(req?.Dn)
                ? ous.Where(o => o.ParentDn == null || !dns.Contains(o.ParentDn)).ToList()
                : ous.Where(o => o.Dn.Equals(req.Dn.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            // A DN that matches no OU returns 404.
            if (roots.Count == 0)
                return Results.NotFound(new ApiError("OU nicht gefunden."));
            return Results.Ok(roots.Select(Node).ToList());
        });
    }

    /// <summary>Benutzer der OUs (samt Unter-OUs): angegebene OUs bzw. DN, sonst die gespeicherte Auswahl.</summary>
    public static async Task<IResult> OuUsersAsync(AdService ad, BrowseRequest? req)
    {
        var (deny, _) = await CheckAdminAsync();
        if (deny != null) return deny;
        return await DirectoryCallAsync(async () =>
        {
            // Precedence: explicit OU list, then the single DN, then the stored selection; blank
            // entries are dropped first.
            var ous = req?.OuDns?.Where(d => !string.IsNullOrWhiteSpace(d)).ToArray() ?? Array.Empty<string>();
            if (ous.Length == 0 && !string.IsNullOrWhiteSpace(req?.Dn)) ous = new[] { req.Dn.Trim() };
            if (ous.Length == 0) ous = (await ad.GetConfigAsync()).SelectedOuDns;
            // With nothing chosen anywhere, the call is refused instead of listing users.
            if (ous.Length == 0)
                return Bad("Es ist keine Organisationseinheit (OU) ausgewählt.");
            return Results.Ok(await ad.ListUsersAsync(ous));
        });
    }

    public static async Task<IResult> VerifyAdAsync(VerifyAdAuthRequest req, AdVerificationService verify)
    {
        var (deny, _) = await CheckAdminAsync();
        if (deny != null) return deny;
        // Verify is synchronous, so its result is wrapped in a finished task to share the
        // directory error handling.
        return await DirectoryCallAsync(() => Task.FromResult(Results.Ok(verify.Verify(req.Username, req.Password))));
    }

    public static async Task<IResult> GroupLookupAsync(AdGroupLookupRequest req, AdVerificationService verify)
    {
        var (deny, _) = await CheckAdminAsync();
        if (deny != null) return deny;
        // Looks up a group by name; directory failures come back as 400.
        return await DirectoryCallAsync(async () => Results.Ok(await verify.LookupGroupAsync(req.Name)));
    }

    /// <summary>
    /// Ein AD-Benutzer im Überblick: Eintrag im Verzeichnis (per E-Mail, UPN oder Benutzername), ob er in den
    /// gewählten OUs liegt (also abgeglichen wird) und das zugehörige PassCircle-Konto.
    /// </summary>
    public static async Task<IResult> InspectAdAsync(AdService ad, InspectAdUserRequest req)
    {
        var (deny, _) = await CheckAdminAsync();
        if (deny != null) return deny;
        // A null or blank identifier is refused before any directory call.
        var id = req.Identifier?.Trim() ?? "";
        if (id.Length == 0)
            return Bad("Bitte E-Mail, UPN oder Benutzernamen angeben.");
        // DOMAIN\benutzer → nur der Benutzername-Teil zählt
        var sam = id.Contains('\\') ? id[(id.LastIndexOf('\\') + 1)..] : id;
        // Case-insensitive equality for the directory attributes; a null value never matches.
        static bool Eq(string? a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        return await DirectoryCallAsync(async () =>
        {
            // The first directory user matching the input by e-mail, UPN or account name.
            var hit = (await ad.ListUsersAsync()).FirstOrDefault(u => Eq(u.Email, id) || Eq(u.Upn, id) || Eq(u.SamAccountName, sam));
            var selected = (await ad.GetConfigAsync()).SelectedOuDns;
            // Membership in the selected OUs is tested by e-mail match; with no selection or no
            // hit it is false.
            var inSelected = hit != null && selected.Length > 0 &&
                             (await ad.ListUsersAsync(selected)).Any(u => Eq(u.Email, hit.Email));

            // Konten speichern E-Mail, UPN und Benutzername klein geschrieben (AdService).
            var email = (hit?.Email ?? id).ToLowerInvariant();
            // Without a directory hit the typed identifier stands in for both e-mail and UPN.
            var upn = (hit?.Upn ?? id).ToLowerInvariant();
            var samLower = (hit?.SamAccountName ?? sam).ToLowerInvariant();
            // An account matches if any of its e-mail, UPN or stored account name equals the
            // lowered values.
            var account = await Service<AppDbContext>().Users.AsNoTracking().FirstOrDefaultAsync(u =>
                u.Email == email || u.AdUpn == upn || (u.AdSamAccountName != null && u.AdSamAccountName == samLower));
            // A 404 is returned only when neither the directory nor the database knows the
            // identifier.
            if (hit is null && account is null)
                return Results.NotFound(new ApiError("Weder im Verzeichnis noch in PassCircle gefunden."));

            // Either part may be present alone; the account summary is null when no account
            // matched.
            return Results.Ok(new AdInspectResultDto(hit, inSelected, account is null ? null
                : new AdInspectAccountDto(account.Id, account.Email, account.Enabled, account.IsApproved, account.IsAdmin,
                    account.AdManaged, account.AdAuth)));
        });
    }
}
