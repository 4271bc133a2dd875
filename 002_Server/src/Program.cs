/*
 * Configures and starts the web server: it reads configuration, chooses SQL Server or SQLite,
 * loads or creates the JWT signing key and the TLS certificates, registers services and hosted
 * background jobs, and builds a pipeline with security headers, CORS, rate limiting, a
 * license-expiry gate and JWT authentication. At startup it creates or migrates the database and
 * may add a localhost HTTP listener from stored settings. The endpoints defined inline here cover
 * prelogin, branding, client updates, TOTP, recovery, invitations and audit logs, and they share
 * the local helpers LicenseHardLimit and LatestClientUpdate. Registration, login and admin
 * handlers come from EndpointHandlers, and further routes come from the partial Program methods
 * called before RunAsync.
 */
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using PasswortSafe.Server;
using PasswortSafe.Server.Config;
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Endpoints;
using PasswortSafe.Server.Security;
using PasswortSafe.Server.Services;
using PasswortSafe.Shared;

var builder = WebApplication.CreateBuilder(args);

// Läuft PassCircle als Windows-Dienst, in den Programmordner schreiben (sonst landet der Pfad in System32).
if (WindowsServiceHelpers.IsWindowsService())
    builder.Host.UseWindowsService(opt => opt.ServiceName = "PassCircle");
// Config files are resolved from the executable's folder, not the working directory, so a service
// started elsewhere still finds them.
builder.Configuration.SetBasePath(AppContext.BaseDirectory);
builder.Configuration.AddJsonFile("appsettings.json", optional: true, reloadOnChange: false);
builder.Configuration.AddJsonFile($"appsettings.{builder.Environment.EnvironmentName}.json", optional: true);
// Environment variables with the PASSCIRCLE_ prefix are added last, so they override values from
// both JSON files.
builder.Configuration.AddEnvironmentVariables(prefix: "PASSCIRCLE_");

// Any provider value other than SqlServer (case-insensitive) selects SQLite.
var provider = builder.Configuration["DatabaseProvider"] ?? "SQLite";
// SqlServer reads the "SqlServer" connection string and every other provider reads "Default"; if
// it is missing, a SQLite file in the data folder is used.
var connectionString = builder.Configuration.GetConnectionString(provider.Equals("SqlServer", StringComparison.OrdinalIgnoreCase) ? "SqlServer" : "Default")
                       ?? $"Data Source={PathHelper.DataFile("passwortsafe.db")}";

var jwtIssuer = builder.Configuration["Server:Issuer"] ?? "passwortsafe";
var jwtKey = builder.Configuration["Server:JwtKey"];
// Key source order: configuration, then the key file in the data folder, then a new key that is
// written to that file so restarts keep signing with the same key.
if (string.IsNullOrWhiteSpace(jwtKey))
{
    var keyPath = PathHelper.DataFile("server.jwt.key");
    if (File.Exists(keyPath)) jwtKey = File.ReadAllText(keyPath);
    else
    {
        // 64 random bytes become a 128-character lowercase hex string.
        jwtKey = Convert.ToHexString(CryptoCompat.RandomBytes(64)).ToLowerInvariant();
        File.WriteAllText(keyPath, jwtKey);
    }
}
// The resolved key is written back into configuration, so later reads of Server:JwtKey return this
// same value.
builder.Configuration["Server:JwtKey"] = jwtKey;
// Eigener Service-Account: die Schlüsselbund-/Cache-Ablage von DataProtection in den eigenen,
// editierbaren Datenordner legen (sonst im veralteten %LOCALAPPDATA% des SYSTEM-Kontos)
builder.Services.AddDataProtection()
    .PersistKeysToFileSystem(new DirectoryInfo(PathHelper.DataFile("dp-keys")))
    .SetDefaultKeyLifetime(TimeSpan.FromDays(90))
    .SetApplicationName("PasswortSafe");

// The provider chosen above decides between the SQL Server and SQLite EF Core providers.
builder.Services.AddDbContext<AppDbContext>(opt =>
{
    if (provider.Equals("SqlServer", StringComparison.OrdinalIgnoreCase)) opt.UseSqlServer(connectionString);
    else opt.UseSqlite(connectionString);
});

builder.Services.AddScoped<EventLogService>();
builder.Services.AddSingleton<EmailService>();
builder.Services.AddSingleton<OutboundHttpClientFactory>();
builder.Services.AddSingleton<AmParseCore>();
builder.Services.AddSingleton<MaintenanceService>();
builder.Services.AddSingleton<SyncOrchestrator>();
builder.Services.AddScoped<SettingsService>();
builder.Services.AddScoped<AuthService>();
builder.Services.AddScoped<AdService>();
builder.Services.AddScoped<InvitationService>();
builder.Services.AddScoped<AccessService>();
builder.Services.AddScoped<TotpService>();
builder.Services.AddSingleton<LicenseService>();
builder.Services.AddHostedService<SyncService>();
// MaintenanceService and LicenseService are registered as hosted services through a factory, so
// the hosted instance is the same singleton that handlers resolve.
builder.Services.AddHostedService<MaintenanceService>(sp => sp.GetRequiredService<MaintenanceService>());
builder.Services.AddHostedService<LicenseService>(sp => sp.GetRequiredService<LicenseService>());
builder.Services.AddHostedService<OrphanSweeper>();
builder.Services.AddHostedService<TrashCleanup>();
builder.Services.AddHostedService<SecureSendCleanup>();
builder.Services.AddHostedService<UpdateCheckService>();
// Verzeichnis: LDAP, sobald eine Domäne (AD:Server) eingetragen ist, sonst der Testmodus
if (string.IsNullOrWhiteSpace(builder.Configuration["AD:Server"])) builder.Services.AddScoped<IDirectoryService, FakeDirectoryService>();
else builder.Services.AddScoped<IDirectoryService, LdapDirectoryService>();

// The JWT bearer scheme becomes the default, so RequireAuthorization and ClaimsPrincipal binding
// use it.
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
{
    // With inbound claim mapping off, claim types keep the names they have in the token.
    options.MapInboundClaims = false;
    // The issuer string also serves as the accepted audience, and the signing key is the UTF-8
    // bytes of jwtKey; expiry is checked with one minute of clock skew.
    options.TokenValidationParameters = new TokenValidationParameters
    {
        ValidateIssuer = true, ValidIssuer = jwtIssuer,
        ValidateAudience = true, ValidAudience = jwtIssuer,
        ValidateIssuerSigningKey = true, IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtKey)),
        ValidateLifetime = true, ClockSkew = TimeSpan.FromMinutes(1)
    };
});
builder.Services.AddAuthorization();
// RequireUnlocked only requires an authenticated user.
builder.Services.AddAuthorization(o => o.AddPolicy(AppPolicy.RequireUnlocked, p => p.RequireAuthenticatedUser()));

// Only the "web" policy allows credentials; "desktop" allows any header and method without
// origins.
builder.Services.AddCors(o => o.AddPolicy("web", p => p.WithOrigins("http://localhost:5173", "https://localhost:7048", "http://localhost:5055")
    .AllowAnyHeader().AllowAnyMethod().AllowCredentials()));
builder.Services.AddCors(o => o.AddPolicy("desktop", p => p.AllowAnyHeader().AllowAnyMethod()));

// Falls back to 7048 when Server:HttpsPort is missing or not an integer.
var httpsPort = int.TryParse(builder.Configuration["Server:HttpsPort"], out var configuredPort) ? configuredPort : 7048;
// für Mobilgeräte/Fernzugriff kann ein externer Hostname (DNS-Name, im LAN bzw. über Port-Forward erreichbar) ins Zertifikat aufgenommen werden
var publicHost = Environment.GetEnvironmentVariable("PASSCIRCLE_PUBLIC_HOST") ?? builder.Configuration["Server:PublicHost"];
// TLS immer: selbstsigniertes Zertifikat aus dem Datenordner (lokale CA, wird beim Setup vertrauenswürdig installiert)
var tlsCertService = new TlsCertService();
// Returns the server certificate for Kestrel and the CA certificate served by /api/tls-ca; the
// public host, if set, is passed in for the certificate.
var (serverCertificate, caCertificate) = tlsCertService.GetOrCreate(publicHost);
// The same TlsCertService instance is shared, so the handlers derive DataProtectionKey from the
// certificate loaded here.
builder.Services.AddSingleton(tlsCertService);
builder.WebHost.ConfigureKestrel(options =>
{
    // HTTPS listens on every interface with the certificate above; a localhost HTTP listener may
    // be added after Build.
    options.ListenAnyIP(httpsPort, lo => lo.UseHttps(serverCertificate));
    // API-Pakete sind reine JSON-Texte – mit den Anhängen (je max. 10 MB, als Base64) bis zu ~15 MB
    options.Limits.MaxRequestBodySize = 30_000_000;
});

// Configured iteration counts below 100,000 are raised to it, e.g. 50,000 becomes 100,000; missing
// or invalid values give 600,000.
var kdfDefault = int.TryParse(builder.Configuration["Passwords:KdfIterations"], out var kd) ? Math.Max(100_000, kd) : 600_000;
// Server-Version (wird mit dem Branding ausgeliefert)
var appVersion = typeof(Program).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false).OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion
                 ?? typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.0";
// Verzeichnis mit den Aktualisierungspaketen der Client-Apps (AppUpdate-Endpunkt)
var clientUpdateDir = PathHelper.DataFile("updates");
// kurze Einmal-/Sitzungs-Tokens: begrenzt die Wirkung eines gestohlenen Tokens
var tokenLifetime = int.TryParse(builder.Configuration["Server:TokenLifetimeMinutes"], out var tl) ? Math.Max(5, tl) : 20;

// Dienste aus Program.AccountRoutes.cs; Ratenbegrenzung: eine Konfiguration für alle Richtlinien
AddAccountServices(builder);
// The rejection code and the login policy are added on top of the rate-limiter options configured
// in AddAccountServices; all these delegates apply to one options object.
builder.Services.AddRateLimiter(o => o.RejectionStatusCode = StatusCodes.Status429TooManyRequests);
// One shared "login" partition allows 10 requests per minute in total across every caller of the
// routes using this policy.
builder.Services.AddRateLimiter(o => o
    .AddPolicy("login", _ => RateLimitPartition.GetFixedWindowLimiter("login", _ => new FixedWindowRateLimiterOptions { PermitLimit = 10, Window = TimeSpan.FromMinutes(1) })));
var app = builder.Build();
// Resolved once so the license middleware and helpers can read it without a request scope.
var licenseSvc = app.Services.GetRequiredService<LicenseService>();

// Logs the certificate's SHA-256 fingerprint so clients can compare it against the certificate
// they see.
app.Logger.LogInformation($"TLS aktiv auf Port {httpsPort} – Zertifikat-Fingerabdruck (SHA256): {serverCertificate.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256)}");

// Datenbank beim Start anlegen bzw. migrieren
using (var scope = app.Services.CreateScopedSafe())
{
    // SQL Server applies EF migrations; SQLite creates the schema only when the database does not
    // exist yet.
    var db = scope.Value.ServiceProvider.GetRequiredService<AppDbContext>();
    if (provider.Equals("SqlServer", StringComparison.OrdinalIgnoreCase)) db.Database.Migrate(); else db.Database.EnsureCreated();
    // The TOTP key must exist before any request can use TotpService.
    scope.Value.ServiceProvider.GetRequiredService<TotpService>().EnsureKey();
    // HTTP (nur localhost): gespeicherter Port bzw. abgeschaltet (Admin → http-config/http-disabled), gilt ab dem Start
    var http = await scope.Value.ServiceProvider.GetRequiredService<SettingsService>().GetHttpSettingsAsync(app.Configuration);
    // The extra listener is added to Kestrel options after Build but before RunAsync, so it is in
    // place when the server starts; changes take effect only on the next start.
    if (!http.Disabled) app.Services.GetRequiredService<IOptions<KestrelServerOptions>>().Value.ListenLocalhost(http.Port);
}

// Security headers are added first, so every later middleware and endpoint response carries them.
app.UseMiddleware<SecurityHeadersMiddleware>();
// Update-Archive enthalten signierte App-Binaries → beim Herunterladen NICHT im Browser-/Proxy-Cache ablegen
app.Use(async (ctx, next) =>
{
    // Only the client-update download path gets no-store; other responses keep their own caching
    // headers.
    if (ctx.Request.Path.StartsWithSegments("/api/update/client/download"))
        ctx.Response.Headers["Cache-Control"] = "no-store";
    await next();
});
app.UseHttpsRedirection();
// Both CORS policies are applied one after another to each request.
app.UseCors("web"); app.UseCors("desktop");
app.UseRateLimiter();
app.Use(async (ctx, next) =>
{
    // Abgelaufene Lizenz: API-Aufrufe außer Health, Branding und Lizenz mit 402 ablehnen
    var path = ctx.Request.Path.Value ?? "";
    // While the license is expired, every /api/ path except health, branding and license is
    // answered here with 402, before authentication runs.
    if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
        && !path.StartsWith("/api/health", StringComparison.OrdinalIgnoreCase)
        && !path.StartsWith("/api/branding", StringComparison.OrdinalIgnoreCase)
        && !path.StartsWith("/api/license", StringComparison.OrdinalIgnoreCase)
        && licenseSvc.IsExpired)
    {
        var lic = licenseSvc.Status();
        // The message depends on whether the edition is "trial"; any other edition gets the
        // annual-license text.
        var msg = lic.Edition == "trial"
            ? "Die 30-Tage-Testversion ist abgelaufen. Bitte einen Lizenzschlüssel eingeben, um PassCircle als Vollversion weiterzunutzen."
            : "Die Jahreslizenz ist abgelaufen. Bitte einen neuen Lizenzschlüssel eingeben, um PassCircle ein weiteres Jahr zu nutzen – alle Daten bleiben erhalten.";
        ctx.Response.StatusCode = 402;
        await ctx.Response.WriteAsJsonAsync(new ApiError(msg));
        return;
    }
    await next();
});
app.UseAuthentication(); app.UseAuthorization();

// One shared error text for failed credential checks, so an unknown account and a wrong secret
// give the same response.
const string invalid = "Anmeldename oder Kennwort falsch";

// Konten-Limit der Lizenz: aktivierte und genehmigte Konten gegen die zulässige Höchstzahl prüfen
async Task<string?> LicenseHardLimit(AppDbContext db, bool forAdmin = true)
{
    // A null maximum means no account limit, and null is returned at once.
    var max = licenseSvc.MaxTotalAccounts;
    if (max is null) return null;
    // Counts users that are both enabled and approved.
    var inactive = await db.Users.CountAsync(u => u.Enabled && u.IsApproved);
    // Limit reached at count >= max: with max 11 and 11 counted users, the message reports 10
    // users plus 1 administrator.
    if (inactive < max.Value) return null;
    // Formulierung identisch zur Client-/Web-Lizenzkarte: (max-1) Benutzer + 1 Administrator
    var baseMsg = $"Das Benutzer-Limit der Lizenz ist erreicht ({max.Value - 1} Benutzer + 1 Administrator).";
    // forAdmin chooses the ending: admins are told to unlock a larger license tier, others to
    // contact their administrator.
    return forAdmin ? baseMsg + " Für weitere Benutzer bitte einen Lizenzschlüssel mit größerer Staffel freischalten." : baseMsg + " Bitte wende dich an deinen Administrator.";
}

// Neuestes Aktualisierungspaket der angegebenen Plattform im Update-Ordner (Version aus dem Dateinamen)
(Version version, string path, long size)? LatestClientUpdate(string platform)
{
    // Returns null when the updates folder is missing or no matching file carries a version.
    if (!Directory.Exists(clientUpdateDir)) return null;
    (Version version, string path, long size)? best = null;
    foreach (var file in Directory.GetFiles(clientUpdateDir))
    {
        var name = Path.GetFileName(file);
        if (!MatchesPlatform(name, platform)) continue;
        // The first x.y.z or x.y.z.w group in the file name is taken as its version; files without
        // one are skipped.
        var m = System.Text.RegularExpressions.Regex.Match(name, @"(\d+\.\d+\.\d+(?:\.\d+)?)");
        if (!m.Success || !Version.TryParse(m.Value, out var v)) continue;
        // Version compares numerically, so 1.2.10 beats 1.2.9 even though "1.2.9" sorts higher as
        // a string.
        if (best is null || v > best.Value.version) best = (v, file, new FileInfo(file).Length);
    }
    return best;
}

// Öffentlicher Download der lokalen CA (.cer) – für die zweistufige PKI installiert der Client diese
// einmalig unter "Vertrauenswürdige Zertifizierungsstellen". Die Tresordaten werden mit einem aus dem
// Server-Zertifikat abgeleiteten Schlüssel geschützt (TlsCertService.DataProtectionKey).
app.MapGet("/api/tls-ca", () =>
{
    // Only the public CA certificate is exported, never a private key.
    var caBytes = caCertificate.Export(X509ContentType.Cert);   // nur das öffentliche CA-Zertifikat (leaf.IssuerName == ca.SubjectName → gültige Kette)
    return Results.File(caBytes, "application/x-x509-ca-cert", "PassCircle-CA.cer");
});

app.MapPost("/api/auth/prelogin", async (PreloginRequest req, AppDbContext db) =>
{
    var email = req.Email.Trim().ToLowerInvariant();
    var u = await db.Users.FirstOrDefaultAsync(x => x.Email == email);
    // Unknown emails and AD accounts get the server default; only local accounts report their own
    // stored KdfIterations.
    return Results.Ok(new PreloginResponse(u is null || u.AdAuth ? kdfDefault : u.KdfIterations));
});

// Branding/Impressum – vor der Anmeldung abrufbar (Login-Fußzeile, Impressum-/Datenschutz-Links)
app.MapGet("/api/branding", async (SettingsService settings) =>
{
    // Falls back to a fixed footer text when the setting is unset or null; the other branding
    // values may be null.
    var footer = (await settings.GetAsync("Branding:FooterText", "TORTARIO-IT")) ?? "TORTARIO-IT";
    var privacy = await settings.GetAsync("Branding:PrivacyUrl");
    var homepage = await settings.GetAsync("Branding:HomepageUrl");
    var accent = await settings.GetAsync("Branding:AccentColor");
    var logo = await settings.GetAsync("Branding:LogoDataUri");
    var customer = await settings.GetAsync("Branding:CustomerName");
    return Results.Ok(new BrandingDto(footer, privacy, homepage, appVersion, accent, logo, customer));
});

// Client-Update-Check: prüft, ob für die gewünschte Plattform eine neuere Version
// im Datenordner 'updates/' liegt. Benötigt KEINE Authentifizierung.
app.MapGet("/api/client/update", (string? platform) =>
{
    var latest = LatestClientUpdate(NormalizePlatform(platform));
    // With no package found, the DTO reports no update and carries neither a version nor a file
    // name.
    if (latest is null) return Results.Ok(new ClientUpdateDto(false, null, null, 0, null));
    string? notes = null;
    var notesPath = Path.Combine(clientUpdateDir, "notes.txt");
    // A read failure on notes.txt is swallowed and leaves notes null instead of failing the check.
    if (File.Exists(notesPath)) { try { notes = File.ReadAllText(notesPath).Trim(); } catch { } }
    return Results.Ok(new ClientUpdateDto(true, latest.Value.version.ToString(), Path.GetFileName(latest.Value.path), latest.Value.size, notes));
});

app.MapGet("/api/update/client/download", (string? platform) =>
{
    var latest = LatestClientUpdate(NormalizePlatform(platform));
    // Results.File sends the opened stream and disposes it when the response completes.
    return latest is null ? Results.NotFound() : Results.File(File.OpenRead(latest.Value.path), "application/octet-stream", Path.GetFileName(latest.Value.path));
});

app.MapPost("/api/auth/totp/recover", async (TotpRecoverRequest req, AppDbContext db, AuthService auth, IConfiguration cfg, ServerPasswordHasher hasher, EventLogService log) =>
{
    // Emails are compared after trimming and lowercasing the input; an unknown address gets the
    // generic invalid response.
    var user = await db.Users.FirstOrDefaultAsync(u => u.Email == req.Email.Trim().ToLower());
    if (user is null) return Results.BadRequest(new ApiError(invalid));
    // Only the account whose email matches the configured Admin:Email (case-insensitive) may use
    // this; if that setting is blank every request gets 403.
    if (string.IsNullOrWhiteSpace(cfg["Admin:Email"]) || !string.Equals(user.Email, cfg["Admin:Email"], StringComparison.OrdinalIgnoreCase)) return Results.StatusCode(StatusCodes.Status403Forbidden);
    // Password proof comes before the recovery code check, so a valid code alone is not enough.
    if (!hasher.Verify(req.AuthHash, user.MasterPasswordHashStored)) return Results.BadRequest(new ApiError(invalid));
    // The recovery code is trimmed and verified with the stored salt; an account without a stored
    // code hash is refused.
    if (string.IsNullOrWhiteSpace(req.RecoveryCode) || string.IsNullOrEmpty(user.RecoveryCodeHash) || !CryptoCompat.VerifyPassword(req.RecoveryCode.Trim(), user.RecoverySalt!, user.RecoveryCodeHash)) return Results.BadRequest(new ApiError(invalid));
    // Clears only the TOTP requirement; TwoFactorEnabled and the secret stay as they are.
    user.TotpRequired = false;
    log.Warning("Security:TotpRecovered", $"Admin-2FA per Wiederherstellungscode entfernt: {user.Email}");
    await db.SaveChangesAsync();
    // Idle timeout is clamped to 5..240 minutes, default 30; e.g. 500 becomes 240.
    var idleMinutes = int.TryParse(cfg["Settings:AppIdleTimeoutMinutes"], out var im) ? Math.Clamp(im, 5, 240) : 30;
    var dataProtectionKey = Convert.ToBase64String(app.Services.GetRequiredService<TlsCertService>().DataProtectionKey());
    return Results.Ok(new LoginResponse(user.Id, user.Email, auth.IssueToken(user), false, true, false, null, user.ProtectedSalt, user.ProtectedData!, user.IsAdmin, idleMinutes, dataProtectionKey, DateTimeOffset.UtcNow.AddMinutes(idleMinutes), user.IsAuditor, user.SyncOnly, user.KdfIterations, user.ProtectedDataSchemaVersion));
}).RequireRateLimiting("login");

app.MapGet("/api/auth/totp/setup", (ClaimsPrincipal p, AppDbContext db, IConfiguration cfg) =>
{
    // The user is looked up by the id in the token's claims; the returned URI embeds the stored
    // secret with the configured issuer, or a fixed default.
    var user = db.Users.First(u => u.Id == p.UserId());
    return Results.Ok(new TotpSetupResponse(TotpService.ProvisioningUri(user.Email, user.TwoFactorSecret, cfg["Server:Issuer"] ?? "PassCircle")));
}).RequireAuthorization();

app.MapPost("/api/auth/totp/enable", async (ClaimsPrincipal p, TotpEnableRequest req, AppDbContext db) =>
{
    var user = await db.Users.FirstAsync(u => u.Id == p.UserId());
    // The code must match the already stored secret, which proves the authenticator was set up
    // before 2FA is switched on.
    if (!TotpService.Verify(user.TwoFactorSecret, req.Code)) return Results.BadRequest(new ApiError("Ungültiger 6-stelliger 2FA-Code"));
    user.TwoFactorEnabled = true;
    await db.SaveChangesAsync();
    return Results.NoContent();
}).RequireAuthorization();

app.MapPost("/api/auth/totp/disable", async (ClaimsPrincipal p, TotpDisableRequest req, AppDbContext db, ServerPasswordHasher hasher) =>
{
    var user = await db.Users.FirstAsync(u => u.Id == p.UserId());
    // 2FA-Deaktivierung verlangt den Kennwort-Nachweis und zusätzlich den 2FA-Code (Admins ohne 2FA-Pflicht ausgenommen)
    var authHash = req.AdminAuthHash ?? req.CurrentAuthHash;
    bool okAuth = authHash is not null && hasher.Verify(authHash, user.MasterPasswordHashStored);
    if (!okAuth) return Results.BadRequest(new ApiError(invalid));
    // With a code present it must verify; without a code only admins may continue, and only when
    // TotpRequired is false.
    if (!string.IsNullOrWhiteSpace(req.Code))
    {
        if (!TotpService.Verify(user.TwoFactorSecret, req.Code)) return Results.BadRequest(new ApiError("Ungültiger 6-stelliger 2FA-Code"));
    }
    else
    {
        if (!user.IsAdmin) return Results.StatusCode(StatusCodes.Status403Forbidden);
        if (user.TotpRequired) return Results.BadRequest(new ApiError("2FA-Code ist erforderlich"));
    }
    user.TwoFactorEnabled = false;
    await db.SaveChangesAsync();
    return Results.NoContent();
}).RequireAuthorization();

app.MapPost("/api/auth/totp/rotate", async (ClaimsPrincipal p, TotpDisableRequest req, AppDbContext db, IConfiguration cfg) =>
{
    var user = await db.Users.FirstAsync(u => u.Id == p.UserId());
    // When 2FA is on, a valid current code is checked before the admin check, so non-admins with a
    // wrong code get 400 rather than 403.
    if (user.TwoFactorEnabled && (string.IsNullOrWhiteSpace(req.Code) || !TotpService.Verify(user.TwoFactorSecret, req.Code))) return Results.BadRequest(new ApiError("Ungültiger 6-stelliger 2FA-Code"));
    if (!user.IsAdmin) return Results.StatusCode(StatusCodes.Status403Forbidden);
    // The new secret replaces the old one at once and is returned as a new provisioning URI for
    // re-enrolment.
    user.TwoFactorSecret = TotpService.GenerateSecret();
    await db.SaveChangesAsync();
    return Results.Ok(new TotpSetupResponse(TotpService.ProvisioningUri(user.Email, user.TwoFactorSecret, cfg["Server:Issuer"] ?? "PassCircle")));
}).RequireAuthorization();
// Separate from /health in MapAccountRoutes; this path is among those the license gate lets
// through.
app.MapGet("/api/health", () => Results.Ok(new { status = "ok" }));

// Host/Port unter dem die Clients den Server erreichen – nutzbar für den Einlade-QR im Tresor (gleicher
// Server, über den der Login-QR läuft), ohne dass der Einlade-Code diese Angaben zusätzlich transportieren muss.
app.MapGet("/api/server/info", () =>
{
    // Prefers the configured public host; otherwise the machine's DNS host name is reported with
    // the HTTPS port.
    var host = publicHost
               ?? System.Net.Dns.GetHostName();
    return Results.Ok(new { host, port = httpsPort });
});

app.MapPost("/api/security/recover", async (SecureRecoveryRequest req, AppDbContext db, AuthService auth, AdService ad, EventLogService log) =>
{
    // Disabled or unknown accounts are refused with the generic invalid message.
    var user = await db.Users.FirstOrDefaultAsync(u => u.Email == req.Email.Trim().ToLower());
    if (user is null || !user.Enabled) return Results.BadRequest(new ApiError(invalid));
    var ok = !string.IsNullOrWhiteSpace(req.RecoveryCode) && !string.IsNullOrEmpty(user.RecoveryCodeHash) && CryptoCompat.VerifyPassword(req.RecoveryCode.Trim(), user.RecoverySalt!, user.RecoveryCodeHash);
    // If the recovery code fails, an AD-authenticated admin may instead pass AD validation, with
    // AuthHash used as the password for the stored account name.
    if (!ok && user.IsAdmin && user.AdAuth && !string.IsNullOrWhiteSpace(req.AuthHash) && user.AdSamAccountName is not null)
        ok = ad.ValidateUser(user.AdSamAccountName, req.AuthHash!);
    if (!ok) return Results.BadRequest(new ApiError(invalid));

    log.Warning("AdminAction:RecoveryUserRecovered", $"Sicherungszugang für {user.Email} genutzt");
    await db.SaveChangesAsync();
    var idleMinutes = int.TryParse(app.Configuration["Settings:AppIdleTimeoutMinutes"], out var im) ? Math.Clamp(im, 5, 240) : 30;
    var dataProtectionKey = Convert.ToBase64String(app.Services.GetRequiredService<TlsCertService>().DataProtectionKey());
    // LastLoginAt is stamped and saved in a second SaveChangesAsync before the login response is
    // built.
    user.LastLoginAt = DateTimeOffset.UtcNow;
    await db.SaveChangesAsync();
    return Results.Ok(new LoginResponse(user.Id, user.Email, auth.IssueToken(user), false, true, false, null, user.ProtectedSalt, user.ProtectedData!, user.IsAdmin, idleMinutes, dataProtectionKey, DateTimeOffset.UtcNow.AddMinutes(idleMinutes), user.IsAuditor, user.SyncOnly, user.KdfIterations, user.ProtectedDataSchemaVersion));
}).RequireRateLimiting("login");

app.MapPost("/api/invite/{id:guid}/accept", async (Guid id, InviteRequest req, AppDbContext db, InvitationService invitations, AuthService auth) =>
{
    // The license account limit is checked before the invite token is looked up, so a full license
    // refuses every acceptance.
    var license = await LicenseHardLimit(db);
    if (license is not null) return Results.BadRequest(new ApiError(license));
    // Only non-AD users whose InviteToken equals the path id qualify.
    var user = await db.Users.FirstOrDefaultAsync(u => u.InviteToken == id && !u.AdAuth);
    if (user is null) return Results.BadRequest(new ApiError("Ungültiger Einladungscode"));
    // A failed validation returns the status code supplied by InvitationService; a null invite
    // code is checked as an empty string.
    if (!invitations.TryValidate(user, req.InviteCode ?? "", out var inviteFailure)) return Results.StatusCode(inviteFailure!.StatusCode);

    var idleMinutes = int.TryParse(app.Configuration["Settings:AppIdleTimeoutMinutes"], out var im) ? Math.Clamp(im, 5, 240) : 30;
    var idleDeadline = DateTimeOffset.UtcNow.AddMinutes(idleMinutes);
    var dataProtectionKey = Convert.ToBase64String(app.Services.GetRequiredService<TlsCertService>().DataProtectionKey());
    user.LastLoginAt = DateTimeOffset.UtcNow;
    await db.SaveChangesAsync();
    return Results.Ok(new LoginResponse(user.Id, user.Email, auth.IssueToken(user), false, true, false, null, user.ProtectedSalt, user.ProtectedData!, user.IsAdmin, idleMinutes, dataProtectionKey, idleDeadline, user.IsAuditor, user.SyncOnly, user.KdfIterations, user.ProtectedDataSchemaVersion));
}).RequireRateLimiting("login");

app.MapGet("/api/audit/logs", async (int take, int? severity, string? type, DateTimeOffset? since, AppDbContext db, ClaimsPrincipal p) =>
{
    // take is clamped to 1..1000, so 0 becomes 1 and 5000 becomes 1000.
    take = Math.Clamp(take, 1, 1000);
    var user = await db.Users.FirstAsync(u => u.Id == p.UserId());
    // Managers, auditors (by MasterAccess or IsAuditor) see all logs; everyone else sees only rows
    // whose UserId is their own.
    var canAll = user.MasterAccess == "Manager" || user.MasterAccess == "Auditor" || user.IsAuditor;
    var q = db.EventLogs.AsQueryable();
    if (!canAll) q = q.Where(l => l.UserId == user.Id);
    if (severity is not null) q = q.Where(l => l.Severity == severity.Value);
    if (!string.IsNullOrWhiteSpace(type)) q = q.Where(l => l.Type.Contains(type));
    if (since is not null) q = q.Where(l => l.Timestamp >= since.Value);
    var logs = await q.OrderByDescending(l => l.Timestamp).Take(take).ToListAsync();
    // Only users referenced through EventUserId are loaded for the email map.
    var userRefs = logs.Where(l => l.EventUserId is not null).Select(l => l.EventUserId!.Value).Distinct().ToList();
    var userMap = await db.Users.AsNoTracking().Where(u => userRefs.Contains(u.Id)).Select(u => new { u.Id, u.Email }).ToDictionaryAsync(x => x.Id, x => x.Email);
    // Replaces {user:guid} with an email and {passwort:guid} with an entry label; ids missing from
    // the maps become deleted markers, and only lowercase hex ids match.
    static string Substitute(string t, Guid? uid, Dictionary<Guid, string> um, Dictionary<Guid, string> pm) =>
        System.Text.RegularExpressions.Regex.Replace(t, @"\{(user|passwort):([0-9a-f\-]{36})\}", m =>
            m.Groups[1].Value == "passwort" ? (pm.TryGetValue(Guid.Parse(m.Groups[2].Value), out var tp) ? tp : "[gelöschtes Passwort]")
            : (um.TryGetValue(Guid.Parse(m.Groups[2].Value), out var n) ? n : "[gelöscht]"));
    // Password ids are gathered only from the Type text, so ids appearing only in the Description
    // resolve to the deleted marker.
    var passwordIds = logs.SelectMany(l => System.Text.RegularExpressions.Regex.Matches(l.Type, @"\{passwort:([0-9a-f\-]{36})\}").Select(m => Guid.Parse(m.Groups[1].Value))).Distinct().ToList();
    // No item data is revealed: the label depends only on whether Data begins with a fixed prefix.
    var passwordMap = await db.VaultItems.AsNoTracking().Where(p => passwordIds.Contains(p.Id)).Select(p => new { p.Id, Title = (p.Data ?? "").StartsWith("CE-") ? "[geschütztes Ereignis]" : "Passworteintrag" }).ToDictionaryAsync(x => x.Id, x => x.Title);
    var dtos = logs.Select(l => new EventLogDto(l.Id, l.Timestamp, l.Severity, Substitute(l.Type, l.UserId, userMap, passwordMap), Substitute(l.Description, l.UserId, userMap, passwordMap), l.EventUserId)).ToList();
    return Results.Ok(dtos);
}).RequireAuthorization();
app.MapGet("/api/audit/logs/{id:guid}", async (Guid id, AppDbContext db, ClaimsPrincipal p) =>
{
    var user = await db.Users.FirstAsync(u => u.Id == p.UserId());
    var canAll = user.MasterAccess == "Manager" || user.MasterAccess == "Auditor" || user.IsAuditor;
    var q = db.EventLogs.AsQueryable();
    if (!canAll) q = q.Where(l => l.UserId == user.Id);
    // The same visibility filter as the list route applies, so a log outside the caller's scope
    // returns 404.
    var l = await q.FirstOrDefaultAsync(l => l.Id == id);
    if (l is null) return Results.NotFound();
    // Only the event's own EventUserId is resolved; any other {user:guid} in the text becomes the
    // deleted marker.
    var userRef = l.EventUserId is not null ? await db.Users.AsNoTracking().Where(u => u.Id == l.EventUserId).Select(u => (Guid?)u.Id).FirstOrDefaultAsync() : null;
    var userMap = userRef is not null ? new Dictionary<Guid, string> { { userRef.Value, await db.Users.Where(u => u.Id == userRef.Value).Select(u => u.Email).FirstAsync() } } : new Dictionary<Guid, string>();
    string Substitute(string t) => System.Text.RegularExpressions.Regex.Replace(t, @"\{user:([0-9a-f\-]{36})\}", m => userMap.TryGetValue(Guid.Parse(m.Groups[1].Value), out var n) ? n : "[gelöscht]");
    return Results.Ok(new EventLogDto(l.Id, l.Timestamp, l.Severity, Substitute(l.Type), Substitute(l.Description), l.EventUserId));
}).RequireAuthorization();
// Integritätsprüfung der Ereignisprotokolle (nur Admins)
app.MapPost("/api/audit/logs/verify", async (AppDbContext db, ClaimsPrincipal p) =>
{
    var user = await db.Users.AsNoTracking().FirstAsync(u => u.Id == p.UserId());
    // Admins qualify through MasterAccess "Admin" or the IsAdmin flag; everyone else gets 403.
    if (user.MasterAccess != "Admin" && !user.IsAdmin) return Results.StatusCode(StatusCodes.Status403Forbidden);
    var all = await db.EventLogs.AsNoTracking().OrderBy(l => l.Timestamp).ToListAsync();
    // Each row checks its own integrity; the response gives the total, the number broken and the
    // first broken id in timestamp order.
    var broken = all.Where(l => !l.VerifyIntegrity()).ToList();
    return Results.Ok(new { total = all.Count, broken = broken.Count, firstBroken = broken.FirstOrDefault()?.Id });
}).RequireAuthorization();

app.MapPost("/api/sync/ad", async (SyncOrchestrator sync, AuthService auth) => Results.Ok(await sync.SyncActiveDirectoryAsync(auth))).RequireAuthorization(Roles.AdminPolicy);
app.MapPost("/api/maintenance/run/{id:guid}", async (Guid id, MaintenanceService maintenance) => await maintenance.RunJob(id) ? Results.NoContent() : Results.NotFound()).RequireAuthorization(Roles.AdminPolicy);

app.MapGet("/api/admin/ad-credential", async (AppDbContext db, IConfiguration cfg, ClaimsPrincipal p) =>
{
    var actor = await db.Users.FirstAsync(u => u.Id == p.UserId());
    // Both conditions are required: MasterAccess "Admin" and DomainAuth; IsAdmin alone is not
    // enough here.
    if (actor.MasterAccess != "Admin" || !actor.DomainAuth) return Results.StatusCode(StatusCodes.Status403Forbidden);
    // The AD settings from configuration are packed with the certificate-derived data-protection
    // key; UseSsl defaults to "false".
    var prot = Convert.ToBase64String(AdService.ProtectCredential(app.Services.GetRequiredService<TlsCertService>().DataProtectionKey(), cfg["AD:User"], cfg["AD:Password"], cfg["AD:Server"], cfg["AD:UseSsl"] ?? "false", cfg["AD:BaseDn"]));
    return Results.Ok(new AdCredentialResponse(prot));
}).RequireAuthorization();
app.MapPost("/api/admin/smtp-credential", async (AppDbContext db, EmailService email, ClaimsPrincipal p, EventLogService log) =>
{
    var admin = db.Users.First(u => u.Id == p.UserId());
    if (!admin.IsAdmin) return Results.StatusCode(StatusCodes.Status403Forbidden);
    // SMTP settings are read through EmailService and packed the same way; Ssl defaults to "true"
    // when unset.
    var prot = Convert.ToBase64String(EmailService.ProtectCredential(
        await email.GetAsync("Email:Server"), await email.GetAsync("Email:Port"), await email.GetAsync("Email:User"), await email.GetAsync("Email:Password"),
        await email.GetAsync("Email:Ssl") ?? "true", await email.GetAsync("Email:SenderMail"), await email.GetAsync("Email:SenderName"), await email.GetAsync("Email:SenderEmail"), await email.GetAsync("Email:Domain")));
    // das Auslesen der SMTP-Zugangsdaten wird protokolliert
    log.Notice("Admin:SmtpCredentialRead", $"SMTP-Zugangsdaten exportiert von {admin.Email}");
    return Results.Ok(new SmtpCredentialResponse(prot));
}).RequireAuthorization();

// Abteilungen mit Anzahl der Mitglieder und nicht gelöschten Einträgen
app.MapGet("/api/departments", async (AppDbContext db) =>
{
    // Item counts skip soft-deleted items; member counts include every membership row.
    var departments = await db.Departments.Select(d => new DepartmentDto(d.Id, d.Name, d.Memberships.Count, d.Items.Count(i => i.DeletedAt == null))).ToListAsync();
    return Results.Ok(departments);
}).RequireAuthorization();

// Alle Benutzer mit ihrer Mitgliedschaft (und Schreibrecht) in der Abteilung
app.MapGet("/api/departments/{id:guid}/members", async (Guid id, AppDbContext db) =>
{
    if (!await db.Departments.AnyAsync(d => d.Id == id)) return Results.NotFound();
    // Maps each member's UserId to CanWrite so every user can be flagged as member or not below.
    var memberships = await db.DepartmentMemberships.Where(m => m.DepartmentId == id).Select(m => new { m.UserId, m.CanWrite }).ToListAsync();
    var roleByUser = memberships.ToDictionary(m => m.UserId, m => m.CanWrite);
    // Returns every user ordered by email, not only members; membership comes from the lookup
    // built above.
    var users = await db.Users.OrderBy(u => u.Email).ToListAsync();
    var members = users.Select(u => ToDepartmentMemberDto(u, roleByUser)).ToList();
    return Results.Ok(members);
}).RequireAuthorization();

// Registrierung, Anmeldung, Geräte-Token und Verwaltung (Program.EndpointHandlers.cs)
var handlers = new EndpointHandlers(tokenLifetime * 60, appVersion, connectionString, provider, publicHost, httpsPort, LicenseHardLimit);
app.MapPost("/api/auth/register", handlers.RegisterAsync);
app.MapPost("/api/auth/login", handlers.LoginAsync).RequireRateLimiting("login");
app.MapPost("/api/auth/ad-login", handlers.AdLoginAsync).RequireRateLimiting("login");
app.MapPost("/api/auth/device/refresh", handlers.RefreshDeviceAsync);
// Open registration defaults to true and the remember duration to 8 hours; SSO is reported only
// when AD is enabled and Ad:AuthUsers is "sso".
app.MapGet("/api/auth/registration-status", async (SettingsService settings) => Results.Ok(new RegistrationStatusDto(
    await settings.GetBoolAsync("Auth:AllowOpenRegistration", true),
    int.TryParse(await settings.GetAsync("Auth:RememberMaxHours", "8"), out var rememberMax) ? rememberMax : 8,
    await settings.GetBoolAsync("Ad:Enabled", false) && await settings.GetAsync("Ad:AuthUsers", "invite") == "sso")));
app.MapGet("/api/license", () => Results.Ok(licenseSvc.Status()));
// The group applies Roles.AdminPolicy to every route mapped on it.
var admin = app.MapGroup("/api/admin").RequireAuthorization(Roles.AdminPolicy);
admin.MapPost("/users", handlers.AdminCreateUserAsync);
admin.MapPost("/users/{id:guid}/approve", handlers.ApproveUserAsync);
admin.MapPost("/users/{id:guid}/flag", handlers.SetUserEnabledAsync);
admin.MapGet("/update/status", handlers.GetUpdateStatusAsync);
admin.MapPost("/update/check", handlers.CheckForUpdateAsync);
admin.MapGet("/system-info", handlers.GetSystemInfo);
admin.MapPost("/backup/run", handlers.RunBackupAsync);
app.MapPasswortSafeAdmin();
// Adds the pipeline pieces and routes from AddAccountServices' companion method, after the
// endpoints above are already mapped.
MapAccountRoutes(app);
MapDepartmentShareRoutes(app);

await app.RunAsync();
