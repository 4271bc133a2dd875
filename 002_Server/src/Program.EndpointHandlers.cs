/*
 * Handles self-registration, sign-in with a password hash, directory credentials or a device
 * token, enabling and approving users, update checks, system info, manual backups and
 * administrator-created accounts. Each handler gets its database context and services as
 * parameters. It validates input and checks edition and user-limit rules through
 * CheckUserLimitAsync and Program.IsBeyondPrivateLimitAsync, then saves changes before it sends
 * any notification mail. Every mail send sits in an empty catch, so a mail failure never changes
 * the HTTP result. Both credential sign-ins share one lifetime rule: a requested remember duration
 * in hours is capped by Auth:RememberMaxHours, and otherwise tokenLifetime applies.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PasswortSafe.Server;
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Security;
using PasswortSafe.Server.Services;
using PasswortSafe.Shared;

internal partial class Program
{
    private sealed partial class EndpointHandlers
    {
        // Registrierung (erstes Konto wird Administrator, weitere per Einladung oder offener Registrierung)
        internal async Task<IResult> RegisterAsync(RegisterRequest req, AppDbContext db, ServerPasswordHasher hasher, SettingsService settings, EmailService mail)
        {
            var email = req.Email.Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(req.MasterPasswordHash) || string.IsNullOrWhiteSpace(req.ProtectedSymmetricKey))
                return Results.BadRequest(new ApiError("E-Mail, Master-Passwort-Hash und Tresor-Schlüssel sind erforderlich.", null));

            // An empty Users table marks the first account. It becomes administrator, is approved
            // at once and skips the invitation, open-registration and user-limit checks.
            var isFirstUser = !await db.Users.AnyAsync();
            // In the private edition only the very first registration may proceed, and every later
            // one gets 403.
            if (Edition.IsPrivate && !isFirstUser)
                return Results.Json(new ApiError("Die kostenlose Privat-Version ist für eine Person gedacht – es ist bereits ein Konto eingerichtet.", null), statusCode: 403);

            var invitation = await db.Invitations.FirstOrDefaultAsync(i => i.Email == email);
            // Without an invitation for this address, a later registration needs
            // Auth:AllowOpenRegistration, which counts as true when unset.
            if (!isFirstUser && invitation == null && !await settings.GetBoolAsync("Auth:AllowOpenRegistration", true))
                return Results.Json(new ApiError("Registrierung ist deaktiviert.", null), statusCode: 403);

            if (await db.Users.AnyAsync(u => u.Email == email))
                return Results.Conflict(new ApiError("Es existiert bereits ein Konto mit dieser E-Mail.", null));

            if (!isFirstUser)
            {
                // CheckUserLimitAsync returns an error text when the limit blocks the request, or
                // null to continue.
                var limitError = await CheckUserLimitAsync(db, false);
                if (limitError != null)
                    return Results.Json(new ApiError(limitError, null), statusCode: 403);
            }

            // Only the first user or an invited address is approved immediately; open
            // registrations stay pending and trigger the administrator mail below.
            var approved = isFirstUser || invitation != null;
            // A blank requested name falls back to the name stored on the invitation, if there is
            // one.
            var user = new User
            {
                Email = email,
                Name = string.IsNullOrWhiteSpace(req.Name) ? invitation?.Name : req.Name,
                KdfIterations = req.KdfIterations,
                MasterPasswordHashStored = hasher.Hash(req.MasterPasswordHash),
                ProtectedSymmetricKey = req.ProtectedSymmetricKey,
                PublicKey = req.PublicKey,
                ProtectedPrivateKey = req.ProtectedPrivateKey,
                RecoveryKey = req.RecoveryKey,
                Enabled = true,
                IsAdmin = isFirstUser,
                IsApproved = approved,
                AdManaged = invitation?.AdManaged ?? false,
            };
            db.Users.Add(user);

            if (invitation != null)
            {
                // The invitation keeps department ids as comma-separated text, and an entry that
                // is not a GUID or names no existing department is skipped without error.
                // Memberships created here start with an empty EncryptedDepartmentKey.
                foreach (var part in invitation.DepartmentIdsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (Guid.TryParse(part, out var deptId) && await db.Departments.AnyAsync(d => d.Id == deptId))
                        db.DepartmentMemberships.Add(new DepartmentMembership { DepartmentId = deptId, UserId = user.Id, EncryptedDepartmentKey = "" });
                }
                // The invitation is removed in the same save as the new user, so one invitation
                // yields one account.
                db.Invitations.Remove(invitation);
            }
            await db.SaveChangesAsync();

            // After saving, the private edition re-checks this user. If IsBeyondPrivateLimitAsync
            // reports true, the account just created is deleted again and the request is refused
            // like a second account.
            if (Edition.IsPrivate && isFirstUser && await Program.IsBeyondPrivateLimitAsync(db, user.Id))
            {
                db.Users.Remove(user);
                await db.SaveChangesAsync();
                return Results.Json(new ApiError("Die kostenlose Privat-Version ist für eine Person gedacht – es ist bereits ein Konto eingerichtet.", null), statusCode: 403);
            }

            // Administratoren über die wartende Freigabe informieren
            if (!approved)
            {
                try
                {
                    if (await mail.IsEnabledAsync())
                    {
                        // Each enabled administrator gets a separate mail. An exception in any
                        // send ends the loop and is swallowed, so the registration still succeeds.
                        var adminEmails = await db.Users.Where(u => u.IsAdmin && u.Enabled).Select(u => u.Email).ToListAsync();
                        foreach (var adminEmail in adminEmails)
                        {
                            await mail.SendAsync(adminEmail, "Neue Registrierung wartet auf Freigabe",
                                "Hallo,\n\neine neue Person hat sich bei VeltaRen registriert und wartet auf die Freigabe:\n\nE-Mail: " + email + "\n"
                                + (string.IsNullOrWhiteSpace(user.Name) ? "" : "Name: " + user.Name + "\n")
                                + $"Zeitpunkt: {DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm} UTC\n\n"
                                + "Bitte in der Verwaltung unter \"Benutzer\" genehmigen oder ablehnen und ggf. Abteilungen zuweisen.\n\nVeltaRen");
                        }
                    }
                }
                catch { }
            }

            // Three outcomes are possible: first user, approved through an invitation, or waiting
            // for approval. The approved flag in the response tells them apart.
            var message = isFirstUser ? "Administrator-Konto erstellt."
                : approved ? "Konto erstellt."
                : "Konto erstellt. Ein Administrator muss den Zugang noch freigeben.";
            return Results.Ok(new RegisterResponse(approved, message));
        }

        // Anmeldung mit Master-Passwort-Hash (und ggf. Zwei-Faktor-Code)
        internal async Task<IResult> LoginAsync(LoginRequest req, AppDbContext db, ServerPasswordHasher hasher, TokenService tokens, HttpContext http, EmailService mail, SettingsService settings, TwoFactorProtector tfp)
        {
            var email = req.Email.Trim().ToLowerInvariant();
            var user = await db.Users.FirstOrDefaultAsync(u => u.Email == email);
            // Accounts that authenticate against Active Directory are refused before the hash
            // check and are pointed to the directory sign-in.
            if (user != null && user.AdAuth)
                return Results.Json(new ApiError("Dieses Konto meldet sich über Active Directory an – bitte „AD-Anmeldung“ wählen.", null), statusCode: 401);
            // An unknown address and a wrong hash get the same message and status.
            if (user == null || !hasher.Verify(req.MasterPasswordHash, user.MasterPasswordHashStored))
                return Results.Json(new ApiError("Anmeldung fehlgeschlagen.", null), statusCode: 401);
            // Approval and enabled state are checked only after the password matches, and approval
            // is checked first.
            if (!user.IsApproved)
                return Results.Json(new ApiError("Ihr Konto wartet noch auf Freigabe durch einen Administrator.", null), statusCode: 403);
            if (!user.Enabled)
                return Results.Json(new ApiError("Dieses Konto ist deaktiviert.", null), statusCode: 403);
            if (await Program.IsBeyondPrivateLimitAsync(db, user.Id))
                return Results.Json(new ApiError("Die kostenlose Privat-Version unterstützt nur das zuerst eingerichtete Konto. Für mehrere Benutzer wird die Firmen-Version mit Jahreslizenz benötigt.", null), statusCode: 403);

            // With two-factor on, a missing code gets the machine-readable code "2fa_required" and
            // a wrong one "2fa_invalid", both with status 401.
            if (user.TwoFactorEnabled)
            {
                if (string.IsNullOrWhiteSpace(req.TwoFactorCode))
                    return Results.Json(new ApiError("Bitte den Code aus deiner Authenticator-App eingeben.", "2fa_required"), statusCode: 401);
                // The secret is stored in protected form and is unwrapped through
                // TwoFactorProtector only for this check.
                if (!Totp.Verify(tfp.Unprotect(user.TwoFactorSecret), req.TwoFactorCode, 2))
                    return Results.Json(new ApiError("Code ungültig. Bitte erneut versuchen. (Stimmt die Uhrzeit auf Server und Smartphone?)", "2fa_invalid"), statusCode: 401);
            }

            // Unbekanntes Gerät/Netzwerk: Hash der Adresse merken (max. 10) und ggf. per Mail warnen
            try
            {
                // The remote address is never stored as text. Its SHA-256 digest is Base64-encoded
                // and cut to 16 characters, e.g. 32 hash bytes give 44 Base64 characters, of which
                // the first 16 are kept.
                var ip = http.Connection.RemoteIpAddress?.ToString();
                if (!string.IsNullOrEmpty(ip))
                {
                    var ipHash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(ip))).Substring(0, 16);
                    // KnownLoginHashes is a comma-separated list, and null counts as empty.
                    var known = (user.KnownLoginHashes ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (!known.Contains(ipHash))
                    {
                        // No warning is sent for the first address ever recorded, so an account's
                        // first sign-in does not alert its owner.
                        var firstEver = known.Count == 0;
                        known.Add(ipHash);
                        // Only the newest 10 hashes survive. With 11 entries, Skip(1) drops the
                        // oldest, so an address seen long ago can trigger a warning again.
                        if (known.Count > 10)
                            known = known.Skip(known.Count - 10).ToList();
                        user.KnownLoginHashes = string.Join(",", known);
                        // The list is saved before the mail is tried, and a failure in either step
                        // is swallowed so the sign-in continues.
                        await db.SaveChangesAsync();

                        if (!firstEver && await mail.IsEnabledAsync())
                        {
                            await mail.SendAsync(user.Email, "Neue Anmeldung bei VeltaRen",
                                "Hallo,\n\nes gab eine Anmeldung bei deinem VeltaRen-Konto von einem bisher unbekannten Gerät/Netzwerk "
                                + $"(Zeitpunkt: {DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm} UTC).\n\n"
                                + "War das nicht du? Dann ändere bitte umgehend dein Master-Passwort und informiere deinen Administrator.\n\nVeltaRen");
                        }
                    }
                }
            }
            catch { }

            // A non-numeric setting falls back to 8 hours. A positive RememberHours is capped by
            // the maximum, e.g. 24 requested with a maximum of 8 gives 8 * 3600 = 28800 seconds. A
            // zero, negative or missing request, or a maximum of 0 or less, uses tokenLifetime.
            var maxHours = int.TryParse(await settings.GetAsync("Auth:RememberMaxHours", "8"), out var parsedMax) ? parsedMax : 8;
            var lifeSeconds = req.RememberHours is int wanted && wanted > 0 && maxHours > 0
                ? Math.Min(wanted, maxHours) * 3600
                : tokenLifetime;
            // Besides the access token, the response carries the wrapped key material and the
            // recovery public key (only when configured). It also says whether a recovery key
            // exists and adds a device token tied to a stamp of the stored hash, plus a refresh
            // token from IssueRefreshAsync.
            var token = tokens.CreateToken(user.Id, user.Email, user.IsAdmin, lifeSeconds);
            var recoveryPublicKey = await settings.GetAsync("Recovery:PublicKey", null);
            return Results.Ok(new LoginResponse(token, "Bearer", lifeSeconds, user.KdfIterations, user.ProtectedSymmetricKey,
                user.ProtectedPrivateKey, user.PublicKey, user.IsAdmin,
                string.IsNullOrEmpty(recoveryPublicKey) ? null : recoveryPublicKey,
                !string.IsNullOrEmpty(user.RecoveryKey), user.Name, tokens.CreateDeviceToken(user.Id, Program.DeviceTokenStamp(user.MasterPasswordHashStored))) { RefreshToken = await tokens.IssueRefreshAsync(user.Id, user.IsAdmin) });
        }

        // Anmeldung über Active Directory
        internal async Task<IResult> AdLoginAsync(AdLoginRequest req, HttpContext http, TokenService tokens, SettingsService settings)
        {
            // AdService is resolved optionally. Directory sign-in also needs Ad:Enabled set to
            // true and Ad:AuthUsers set exactly to "sso", whose default is "invite".
            var ad = http.RequestServices.GetService<AdService>();
            if (ad == null || !await settings.GetBoolAsync("Ad:Enabled", false) || await settings.GetAsync("Ad:AuthUsers", "invite") != "sso")
                return Results.Json(new ApiError("AD-Anmeldung ist auf diesem Server nicht aktiviert.", null), statusCode: 400);

            // A null address or password is passed on as an empty string, and a null result is
            // reported as a failed directory sign-in with 401.
            var res = await ad.AdLoginAsync(req.Email ?? "", req.Password ?? "");
            if (res is null)
                return Results.Json(new ApiError("Anmeldung am Active Directory fehlgeschlagen.", null), statusCode: 401);

            // Same lifetime rule as password sign-in. No device or refresh token is issued here,
            // and the key material comes from the AdService result.
            var maxHours = int.TryParse(await settings.GetAsync("Auth:RememberMaxHours", "8"), out var parsedMax) ? parsedMax : 8;
            var lifeSeconds = req.RememberHours is int wanted && wanted > 0 && maxHours > 0
                ? Math.Min(wanted, maxHours) * 3600
                : tokenLifetime;
            var token = tokens.CreateToken(res.User.Id, res.User.Email, res.User.IsAdmin, lifeSeconds);
            return Results.Ok(new AdLoginResponse(token, lifeSeconds, res.User.IsAdmin, res.User.Name, res.User.Email, res.SymKey, res.PrivateKey, res.PublicKey));
        }

        // Neues Anmeldetoken per Geräte-Token
        internal async Task<IResult> RefreshDeviceAsync(DeviceRefreshRequest req, AppDbContext db, TokenService tokens)
        {
            // A token that ReadDeviceToken cannot read gets 401. Otherwise it yields the user id
            // and the stamp recorded when the token was issued.
            var read = tokens.ReadDeviceToken(req.DeviceToken ?? "");
            if (!read.HasValue)
                return Results.Unauthorized();

            var user = await db.Users.FindAsync(read.Value.Item1);
            // A disabled, unapproved or over-limit user loses device refresh at once, even with a
            // readable token.
            if (user == null || !user.Enabled || !user.IsApproved)
                return Results.Unauthorized();
            if (await Program.IsBeyondPrivateLimitAsync(db, user.Id))
                return Results.Unauthorized();
            // The stamp is computed from the current stored password hash, so a changed hash no
            // longer matches the recorded stamp and the token is refused.
            if (Program.DeviceTokenStamp(user.MasterPasswordHashStored) != read.Value.Item2)
                return Results.Unauthorized();

            // Refreshed tokens always get tokenLifetime, whatever remember duration the earlier
            // sign-in chose.
            var token = tokens.CreateToken(user.Id, user.Email, user.IsAdmin, tokenLifetime);
            return Results.Ok(new DeviceRefreshResponse(token, tokenLifetime, user.IsAdmin, user.Name, user.Email));
        }

        internal async Task<IResult> SetUserEnabledAsync(Guid id, SetUserFlagRequest req, AppDbContext db)
        {
            var u = await db.Users.FindAsync(id);
            if (u == null)
                return Results.NotFound();

            // The limit is checked only when a disabled but approved user is enabled. Disabling,
            // or enabling an unapproved user, skips the check.
            if (req.Value && !u.Enabled && u.IsApproved)
            {
                var limitError = await CheckUserLimitAsync(db, true);
                if (limitError != null)
                    return Results.BadRequest(new ApiError(limitError, null));
            }

            u.Enabled = req.Value;
            await db.SaveChangesAsync();
            return Results.NoContent();
        }

        internal async Task<IResult> ApproveUserAsync(Guid id, AppDbContext db, EmailService mail)
        {
            var u = await db.Users.FindAsync(id);
            if (u == null)
                return Results.NotFound();

            // Approving always leaves the user both approved and enabled. The limit check is
            // skipped only if both flags are already set.
            if (!u.Enabled || !u.IsApproved)
            {
                var limitError = await CheckUserLimitAsync(db, true);
                if (limitError != null)
                    return Results.BadRequest(new ApiError(limitError, null));
            }

            u.IsApproved = true;
            u.Enabled = true;
            await db.SaveChangesAsync();

            // The mail is sent only after the change is saved, so a send failure cannot undo the
            // approval.
            try
            {
                if (await mail.IsEnabledAsync())
                    await mail.SendAsync(u.Email, "Ihr VeltaRen-Zugang wurde freigeschaltet",
                        "Hallo,\n\nIhr Zugang zu VeltaRen wurde von einem Administrator freigegeben. Sie können sich jetzt mit Ihrer E-Mail-Adresse und Ihrem Passwort anmelden.\n\nVeltaRen");
            }
            catch { }
            return Results.NoContent();
        }

        internal async Task<IResult> GetUpdateStatusAsync(SettingsService settings)
        {
            var status = await UpdateChecker.BuildStatusAsync(settings, appVersion);
            return Results.Ok(status);
        }

        internal async Task<IResult> CheckForUpdateAsync(SettingsService settings, IHttpClientFactory httpFactory, IConfiguration cfg, CancellationToken ct)
        {
            // A non-blank Update:FeedUrl from configuration wins; otherwise a built-in feed
            // address is used.
            var feedUrl = cfg["Update:FeedUrl"];
            if (string.IsNullOrWhiteSpace(feedUrl))
                feedUrl = "https://veltaren.example/version.json";

            // The named "updatecheck" client comes from the factory, and the request's
            // cancellation token is passed through to the check.
            var client = httpFactory.CreateClient("updatecheck");
            var status = await UpdateChecker.CheckAsync(client, settings, appVersion, feedUrl, ct);
            return Results.Ok(status);
        }

        internal IResult GetSystemInfo()
        {
            var dataSource = "";
            // The Data Source value is matched without regard to case and read up to the next
            // semicolon, e.g. "Data Source=app.db;Cache=Shared" gives "app.db". Without that key
            // the field stays empty.
            var index = connectionString.IndexOf("Data Source=", StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
                dataSource = connectionString.Substring(index + "Data Source=".Length).Split(';')[0].Trim();

            var dataDir = PathHelper.DataDir;
            return Results.Ok(new SystemInfoDto(provider, dataSource, dataDir, appVersion));
        }

        internal async Task<IResult> RunBackupAsync(AppDbContext db, SettingsService s)
        {
            // Only SQLite can be backed up from here, and other providers get 400 before any
            // directory is resolved.
            if (!provider.Equals("Sqlite", StringComparison.OrdinalIgnoreCase))
                return Results.BadRequest(new ApiError("Sicherung über die Oberfläche wird nur für SQLite unterstützt.", null));

            // The Backup:Path setting defaults to empty and goes through BackupRunner.ResolveDir
            // before the run.
            var dir = BackupRunner.ResolveDir(await s.GetAsync("Backup:Path", ""));
            try
            {
                var file = BackupRunner.Run(db, dir);
                // Retention cleanup runs only after the new backup file is written. An exception
                // in either step becomes 400 with the exception message.
                BackupRunner.ApplyRetention(dir, await BackupRunner.RetentionAsync(s));
                return Results.Ok(new ValueResponse<string>(file));
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new ApiError("Sicherung fehlgeschlagen: " + ex.Message, null));
            }
        }

        // Benutzer durch einen Administrator anlegen
        internal async Task<IResult> AdminCreateUserAsync(AdminCreateUserRequest req, AppDbContext db, ServerPasswordHasher hasher, EmailService mail)
        {
            // Unlike self-registration, this path always applies the user limit and has no
            // edition, invitation or first-user handling.
            var email = req.Email.Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(req.MasterPasswordHash) || string.IsNullOrWhiteSpace(req.ProtectedSymmetricKey))
                return Results.BadRequest(new ApiError("E-Mail, Passwort und Tresor-Schlüssel sind erforderlich.", null));

            if (await db.Users.AnyAsync(u => u.Email == email))
                return Results.Conflict(new ApiError("Es existiert bereits ein Benutzer mit dieser E-Mail.", null));

            var limitError = await CheckUserLimitAsync(db, true);
            if (limitError != null)
                return Results.BadRequest(new ApiError(limitError, null));

            var user = new User
            {
                Email = email,
                Name = req.Name,
                KdfIterations = req.KdfIterations,
                MasterPasswordHashStored = hasher.Hash(req.MasterPasswordHash),
                ProtectedSymmetricKey = req.ProtectedSymmetricKey,
                PublicKey = req.PublicKey,
                ProtectedPrivateKey = req.ProtectedPrivateKey,
                RecoveryKey = req.RecoveryKey,
                Enabled = true,
                IsAdmin = false,
            };
            db.Users.Add(user);

            if (req.Memberships != null)
            {
                // A requested membership is added only with a non-empty encrypted department key
                // and an existing department; any other entry is dropped without error.
                foreach (AdminCreateUserMembership m in req.Memberships)
                {
                    if (!string.IsNullOrEmpty(m.EncryptedDepartmentKey) && await db.Departments.AnyAsync(d => d.Id == m.DepartmentId))
                        db.DepartmentMemberships.Add(new DepartmentMembership { DepartmentId = m.DepartmentId, UserId = user.Id, EncryptedDepartmentKey = m.EncryptedDepartmentKey, CanWrite = m.CanWrite });
                }
            }
            // The user and memberships are stored in one save before any mail is attempted.
            await db.SaveChangesAsync();

            try
            {
                if (await mail.IsEnabledAsync())
                {
                    // A login link is included only when publicHost is set, built from it and
                    // httpsPort. The mail body never contains the initial password.
                    var loginUrl = !string.IsNullOrWhiteSpace(publicHost) ? $"https://{publicHost}:{httpsPort}/" : "";
                    var body = $"Hallo{(string.IsNullOrWhiteSpace(req.Name) ? "" : " " + req.Name)},\n\n"
                        + $"für dich wurde ein VeltaRen-Konto angelegt (Anmeldename: {email}).\n\n"
                        + (string.IsNullOrEmpty(loginUrl) ? "" : "Anmeldung: " + loginUrl + "\n\n")
                        + "Dein Initial-Passwort erhältst du separat von deinem Administrator. Bitte ändere es nach der ersten Anmeldung unter „Konto“.\n\nViele Grüße\nVeltaRen";
                    await mail.SendAsync(email, "Dein VeltaRen-Konto wurde angelegt", body);
                }
            }
            catch { }
            // Success is reported with status 200 and an ApiError object whose text confirms the
            // creation.
            return Results.Ok(new ApiError("Benutzer angelegt.", null));
        }
    }
}
