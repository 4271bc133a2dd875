/*
 * Manages the directory connection, imports directory users and handles directory sign-in.
 * Settings are kept as key/value entries through SettingsService, with the bind password encrypted
 * by one data protector. BuildSettingsAsync and EnsureBaseDnAsync turn those entries into an
 * AdSettings value that every directory call through IDirectoryService receives. RunAsync compares
 * directory users with the Users and Invitations tables and only writes changes when apply is
 * true. New single sign-on accounts get generated keys held under a second protector, which
 * AdLoginAsync unlocks after a successful bind.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using PasswortSafe.Server.Data;
using PasswortSafe.Shared;
using System.Security.Cryptography;

namespace PasswortSafe.Server.Services;

public class AdService
{
    private readonly SettingsService _settings;
    private readonly IDirectoryService _dir;
    private readonly AppDbContext _db;
    private readonly IDataProtector _protector;   // schützt das AD-Bind-Passwort
    private readonly IDataProtector _escrow;      // hält den User-Schlüssel für SSO-Logins vor
    private readonly ILogger<AdService> _log;
    private readonly EmailService _mail;
    private readonly IConfiguration _config;

    public AdService(SettingsService settings, IDirectoryService dir, AppDbContext db,
        IDataProtectionProvider dp, ILogger<AdService> log,
        EmailService mail, IConfiguration config)
    {
        _settings = settings; _dir = dir; _db = db; _log = log; _mail = mail; _config = config;
        // The purpose strings isolate the two protectors, so a value protected by one cannot be
        // unprotected by the other. Changing either string makes every value already stored under
        // it unreadable.
        _protector = dp.CreateProtector("PassCircle.Ad.BindPassword.v1");
        _escrow = dp.CreateProtector("PassCircle.Ad.Escrow.v1");
    }

    /// <summary>Verwendetes Verzeichnis-Backend – für die Admin-Oberfläche.</summary>
    public string Provider => _dir.Provider;

    // ---------------- Konfiguration ----------------

    public async Task<AdConfigDto> GetConfigAsync()
    {
        // Only the presence of the encrypted password is reported, as a flag; the password itself
        // never leaves this method.
        var enc = await _settings.GetAsync("Ad:BindPasswordEnc");
        return new AdConfigDto(
            await _settings.GetBoolAsync("Ad:Enabled", false),
            await _settings.GetAsync("Ad:Host"),
            int.TryParse(await _settings.GetAsync("Ad:Port"), out var p) ? p : 389,
            await _settings.GetBoolAsync("Ad:UseSsl", false),
            await _settings.GetAsync("Ad:BaseDn"),
            await _settings.GetAsync("Ad:AuthMode", "integrated") ?? "integrated",
            await _settings.GetAsync("Ad:BindUser"),
            !string.IsNullOrEmpty(enc),
            await LoadSelectedOusAsync(),
            await _settings.GetAsync("Ad:AuthUsers", "invite") ?? "invite");
    }

    /// <summary>
    /// Unknown mode strings are coerced: any AuthMode other than "service" is stored as
    /// "integrated", and any AuthUsers other than "sso" as "invite".
    /// </summary>
    public async Task SaveConfigAsync(SaveAdConfigRequest req)
    {
        await _settings.SetAsync("Ad:Enabled", req.Enabled.ToString());
        await _settings.SetAsync("Ad:Host", req.Host?.Trim());
        // A port of zero or below picks the default for the transport, for example 0 with UseSsl
        // gives 636 and 0 without it gives 389. Any positive port is kept as given.
        await _settings.SetAsync("Ad:Port",
            (req.Port <= 0 ? (req.UseSsl ? 636 : 389) : req.Port).ToString());
        await _settings.SetAsync("Ad:UseSsl", req.UseSsl.ToString());
        await _settings.SetAsync("Ad:BaseDn", req.BaseDn?.Trim());
        await _settings.SetAsync("Ad:AuthMode", req.AuthMode == "service" ? "service" : "integrated");
        await _settings.SetAsync("Ad:BindUser", req.BindUser?.Trim());
        await _settings.SetAsync("Ad:AuthUsers", req.AuthUsers == "sso" ? "sso" : "invite");
        // A null OU list is stored as an empty JSON array. LoadSelectedOusAsync reads this back.
        await _settings.SetAsync("Ad:SelectedOus",
            System.Text.Json.JsonSerializer.Serialize(req.SelectedOuDns ?? Array.Empty<string>()));

        // null = nicht ändern; leerer String = löschen; sonst verschlüsselt ablegen
        if (req.NewPassword != null)
            await _settings.SetAsync("Ad:BindPasswordEnc",
                req.NewPassword.Length == 0 ? null : _protector.Protect(req.NewPassword));
    }

    private async Task<string[]> LoadSelectedOusAsync()
    {
        var raw = await _settings.GetAsync("Ad:SelectedOus");
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<string>();
        // Malformed JSON or a JSON null yields an empty list instead of an exception. Callers
        // treat an empty list as "nothing selected".
        try { return System.Text.Json.JsonSerializer.Deserialize<string[]>(raw) ?? Array.Empty<string>(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// With reqOverride the request's values are used unsaved, so a connection can be tested before
    /// saving. Without it the stored configuration is read through GetConfigAsync.
    /// </summary>
    private async Task<AdSettings> BuildSettingsAsync(SaveAdConfigRequest? reqOverride = null)
    {
        // aktives Bind-Passwort: für den Test das soeben eingegebene, sonst das gespeicherte
        var pw = reqOverride?.NewPassword is { Length: > 0 } np
            ? np
            : Unprotect(await _settings.GetAsync("Ad:BindPasswordEnc"));

        // An empty NewPassword, which on save would clear the stored password, does not count as a
        // new password here. The stored password is used instead.
        if (reqOverride != null)
            return new AdSettings(reqOverride.Host ?? "", reqOverride.Port <= 0 ? (reqOverride.UseSsl ? 636 : 389) : reqOverride.Port,
                reqOverride.UseSsl, reqOverride.BaseDn ?? "",
                reqOverride.AuthMode == "service" ? "service" : "integrated",
                reqOverride.BindUser, pw);

        var c = await GetConfigAsync();
        return new AdSettings(c.Host ?? "", c.Port, c.UseSsl, c.BaseDn ?? "",
            c.AuthMode, c.BindUser, pw);
    }

    /// <summary>
    /// A password that cannot be decrypted is logged and becomes null. The settings then carry no
    /// password instead of throwing.
    /// </summary>
    private string? Unprotect(string? enc)
    {
        if (string.IsNullOrEmpty(enc)) return null;
        try { return _protector.Unprotect(enc); }
        catch (Exception ex) { _log.LogWarning(ex, "AD-Bind-Passwort konnte nicht entschlüsselt werden"); return null; }
    }

    /// <summary>Falls keine (gültige) Basis-DN eingetragen ist, wird sie automatisch
    /// über das Verzeichnis erkannt – die naive Ableitung der Domain-DN aus dem Host klappt
    /// nicht, wenn Hostname und AD-Domain voneinander abweichen.</summary>
    private async Task<AdSettings> EnsureBaseDnAsync(AdSettings s, bool persist)
    {
        // The base DN is kept as is only when it is non-empty and has no "CN=". Anything else is
        // discovered from the directory. If discovery fails, the fallback is DnUtil.DomainRoot of
        // the current value.
        var current = s.BaseDn?.Trim() ?? "";
        // Nur selbst eingetragene Basis-DNs ohne CN= gelten als vollständig; alles
        // Verdächtige (inkl. gespeichertem Ist-Stand) wird frisch erkannt.
        bool valid = current.Contains("CN=", StringComparison.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(current) && !valid) return s;

        string? discovered = null;
        try { discovered = await _dir.DiscoverBaseDnAsync(s); }
        catch (Exception ex) { _log.LogWarning(ex, "Basis-DN konnte nicht automatisch erkannt werden"); }

        var resolved = !string.IsNullOrWhiteSpace(discovered)
            ? discovered
            : DnUtil.DomainRoot(current);   // letzter Ausweg: aus der Host-Basis-DN ableiten

        // If no base DN can be resolved, the settings go back unchanged with their empty or
        // CN-containing value.
        if (string.IsNullOrWhiteSpace(resolved))
            return s;   // wird unten als Fehler gemeldet

        // Only callers passing persist store the resolved DN, so later calls skip discovery.
        if (persist) await _settings.SetAsync("Ad:BaseDn", resolved);
        return s with { BaseDn = resolved };
    }

    public async Task<AdTestResultDto> TestAsync(SaveAdConfigRequest req)
    {
        // persist is false, so a test never overwrites the stored base DN, but the resolved value
        // is reported back.
        var s = await EnsureBaseDnAsync(await BuildSettingsAsync(req), false);
        var r = await _dir.TestAsync(s);
        return r with { BaseDn = s.BaseDn };   // erkannte Basis-DN zurückmelden
    }

    // ---------------- Verzeichnisbaum ----------------
    public async Task<List<AdOuDto>> ListOusAsync()
        => await _dir.ListOusAsync(await EnsureBaseDnAsync(await BuildSettingsAsync(), persist: true));

    /// <summary>Benutzer der angegebenen OUs (samt Unter-OUs); ohne Angabe die ganze Domäne (Basis-DN).</summary>
    public async Task<List<AdUser>> ListUsersAsync(IEnumerable<string>? ouDns = null)
    {
        var s = await EnsureBaseDnAsync(await BuildSettingsAsync(), persist: true);
        var ous = ouDns?.Where(d => !string.IsNullOrWhiteSpace(d)).ToArray() ?? Array.Empty<string>();
        // Blank OU entries are dropped. If none remain, the whole domain below the base DN is
        // searched.
        return await _dir.ListUsersAsync(s, ous.Length > 0 ? ous : new[] { s.BaseDn });
    }

    // ---------------- Synchronisierung ----------------

    /// <summary>Vorschau: zeigt, was geändert würde, ohne etwas anzuwenden.</summary>
    public Task<AdSyncResultDto> PreviewAsync(string[]? ouDnsOverride = null)
        => RunAsync(apply: false, ouDnsOverride, requestBaseUrl: null, selectedEmails: null);

    /// <summary>
    /// Only this path writes. Preview and sync share RunAsync, so the preview lists exactly the
    /// decisions that sync would apply.
    /// </summary>
    public Task<AdSyncResultDto> SyncAsync(string[]? ouDnsOverride = null, string? requestBaseUrl = null,
        string[]? selectedEmails = null)
        => RunAsync(apply: true, ouDnsOverride, requestBaseUrl, selectedEmails);

    /// <summary>
    /// Database entities are only changed under apply, and SaveChangesAsync runs only under apply,
    /// so a preview leaves the database untouched. Every AD user gets one detail row with a status
    /// string. Four counters sum up the result, and each row adds to at most one of them.
    /// </summary>
    private async Task<AdSyncResultDto> RunAsync(bool apply, string[]? ouDnsOverride, string? requestBaseUrl, string[]? selectedEmails)
    {
        // A null selectedEmails means no filter. An empty array means nothing is chosen, so every
        // new user is reported as "nicht-gewaehlt".
        HashSet<string>? selected = selectedEmails == null
            ? null : new HashSet<string>(selectedEmails, StringComparer.OrdinalIgnoreCase);
        var settings = await EnsureBaseDnAsync(await BuildSettingsAsync(), persist: true);
        // Sync/Aktualisierung nutzen ausschließlich die gewählte Organisationsstruktur
        // (unabhängig vom aktuellen Auswahlstand im OU-Dialog).
        var ous = apply ? await LoadSelectedOusAsync()
            : (ouDnsOverride is { Length: > 0 } ? ouDnsOverride : await LoadSelectedOusAsync());
        if (ous.Length == 0)
            return new AdSyncResultDto(0, 0, 0, 0, "Es ist keine Organisationseinheit (OU) ausgewählt.", new());

        List<AdUser> adUsers;
        // A directory failure comes back as a result with zero counts and the exception message
        // instead of propagating.
        try { adUsers = await _dir.ListUsersAsync(settings, ous); }
        catch (Exception ex) { return new AdSyncResultDto(0, 0, 0, 0, ex.Message, new()); }

        var sso = await _settings.GetAsync("Ad:AuthUsers", "invite") == "sso";
        var details = new List<AdUserPreviewDto>();
        int invited = 0, updated = 0, disabled = 0, skipped = 0;
        var newlyProvisioned = new List<(string Email, string? Name)>();
        // The set includes disabled directory users, so a user who is only disabled in the
        // directory is not treated as removed below.
        var adEmails = adUsers.Select(u => u.Email).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Processing in case-insensitive email order makes the detail rows and the provisioning
        // order independent of the order the directory returns them in.
        foreach (var ad in adUsers.OrderBy(u => u.Email, StringComparer.OrdinalIgnoreCase))
        {
            // doppelte Nennung wird nur einmal verarbeitet
            if (!processed.Add(ad.Email)) continue;
            var user = await _db.Users.FirstOrDefaultAsync(u => u.Email == ad.Email);
            // Existing accounts not marked AdManaged are only reported, never changed.
            if (user != null)
            {
                // bereits vorhanden → Name/Status aktualisieren (nur AD-verwaltete Konten)
                if (!user.AdManaged) { details.Add(new AdUserPreviewDto(ad.Email, ad.Name, ad.SamAccountName, ad.Enabled, "vorhanden", false)); skipped++; continue; }
                // The disable branch only runs for accounts still enabled here. A
                // directory-disabled account that is already disabled here falls through to the
                // update branch, which can still change its name.
                if (!ad.Enabled && user.Enabled)
                {
                    // AD-Admins stehen immer über dem AD – ein Sperrversuch wird ignoriert
                    if (user.IsAdmin) { details.Add(new AdUserPreviewDto(ad.Email, ad.Name, ad.SamAccountName, false, "admin-behalten", false)); skipped++; continue; }
                    if (apply) user.Enabled = false;
                    details.Add(new AdUserPreviewDto(ad.Email, ad.Name, ad.SamAccountName, false, "gesperrt-im-ad", false));
                    disabled++;
                }
                else
                {
                    bool changed = false;
                    // Re-enabling happens here, so an account disabled earlier by a sync comes
                    // back once the directory enables it again.
                    if (ad.Enabled && !user.Enabled) { if (apply) user.Enabled = true; changed = true; }
                    if (!string.IsNullOrWhiteSpace(ad.Name) && user.Name != ad.Name)
                    { if (apply) user.Name = ad.Name; changed = true; }
                    if (sso && user.AdAuth)
                    {
                        // AD-Identitätsmerkmale nachführen (z.B. nach Namensänderung im AD)
                        var sam = string.IsNullOrWhiteSpace(ad.SamAccountName) ? null : ad.SamAccountName.ToLowerInvariant();
                        if (sam != null && user.AdSamAccountName != sam)
                        { if (apply) user.AdSamAccountName = sam; changed = true; }
                        // Unlike the account name, a blank UPN in the directory clears the stored
                        // UPN, because null is compared and assigned as well.
                        var upn = string.IsNullOrWhiteSpace(ad.Upn) ? null : ad.Upn.ToLowerInvariant();
                        if (user.AdUpn != upn)
                        { if (apply) user.AdUpn = upn; changed = true; }
                    }
                    details.Add(new AdUserPreviewDto(ad.Email, ad.Name, ad.SamAccountName, ad.Enabled, changed ? "aktualisiert" : "vorhanden", false));
                    if (changed) updated++;
                }
            }
            else if (!ad.Enabled)
            {
                // neu aus dem AD, aber dort gesperrt → nicht anlegen
                details.Add(new AdUserPreviewDto(ad.Email, ad.Name, ad.SamAccountName, false, "gesperrt-im-ad", false));
                skipped++;
            }
            else
            {
                // An existing invitation takes precedence over the selection filter. Such users
                // are never invited twice and are counted as skipped.
                var inv = await _db.Invitations.FirstOrDefaultAsync(i => i.Email == ad.Email);
                if (inv != null)
                {
                    // falls nur als Einmal-Einladung angelegt → als AD-verwaltet markieren
                    if (apply && !inv.AdManaged) inv.AdManaged = true;
                    details.Add(new AdUserPreviewDto(ad.Email, ad.Name, ad.SamAccountName, ad.Enabled, "eingeladen", false));
                    skipped++;
                }
                else if (selected != null && !selected.Contains(ad.Email))
                {
                    // laut AD-Import nicht gewählt → wird nicht angelegt/eingeladen
                    details.Add(new AdUserPreviewDto(ad.Email, ad.Name, ad.SamAccountName, ad.Enabled, "nicht-gewaehlt", true));
                    skipped++;
                }
                else
                {
                    if (apply)
                    {
                        // In sso mode an account is created directly. Otherwise only an invitation
                        // is added. Both become visible only after SaveChangesAsync below.
                        if (sso) CreateSsoUser(ad);
                        else _db.Invitations.Add(new Invitation { Email = ad.Email, Name = ad.Name, AdManaged = true });
                        newlyProvisioned.Add((ad.Email, ad.Name));
                    }
                    details.Add(new AdUserPreviewDto(ad.Email, ad.Name, ad.SamAccountName, ad.Enabled, sso ? "angelegt" : "neu", true));
                    invited++;
                }
            }
        }

        // AD-verwaltete, aktive Konten, die es im AD nicht (mehr) gibt → werden
        // deaktiviert (nicht gelöscht: verschlüsselte Daten bleiben erhalten)
        var orphaned = await _db.Users
            .Where(u => u.AdManaged && u.Enabled)
            .ToListAsync();
        // Enabled AD-managed accounts whose email is absent from the directory result are
        // disabled, with admins excepted. Accounts stay in the table, so their data remains.
        foreach (var user in orphaned.Where(u => !adEmails.Contains(u.Email)))
        {
            // Admin-Konten werden nicht deaktiviert; stattdessen Hinweis
            if (user.IsAdmin)
            { details.Add(new AdUserPreviewDto(user.Email, user.Name, "", false, "admin-behalten", false)); skipped++; continue; }
            if (apply) user.Enabled = false;
            details.Add(new AdUserPreviewDto(user.Email, user.Name, "", false, "entfernt-im-ad", false));
            disabled++;
        }

        // Saving happens before mailing, so if saving throws, no notification goes out.
        if (apply) await _db.SaveChangesAsync();
        if (apply && newlyProvisioned.Count > 0)
            await NotifyNewUsersAsync(newlyProvisioned, sso, requestBaseUrl);

        return new AdSyncResultDto(invited, updated, disabled, skipped, null,
            details.OrderBy(d => d.Email, StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>Benachrichtigt per E-Mail (sofern E-Mail-Versand aktiviert ist), dass ein neuer
    /// Benutzer aus dem AD in PassCircle aufgenommen wurde. Fehler sind nicht fatal.</summary>
    private async Task NotifyNewUsersAsync(
        List<(string Email, string? Name)> users, bool sso, string? requestBaseUrl)
    {
        // Mail that is switched off, or a failing check, silently ends notification, and the sync
        // result is unaffected.
        try { if (!await _mail.IsEnabledAsync()) return; } catch { return; }

        var httpsPort = _config.GetValue<int?>("Server:HttpsPort") ?? 8443;
        // Domain statt IP: Client und Browser verifizieren das Zertifikat gegen genau diesen Namen
        var host = _config["Server:PublicHostName"];
        var url = !string.IsNullOrWhiteSpace(host) ? $"https://{host}:{httpsPort}/"
            : !string.IsNullOrWhiteSpace(requestBaseUrl) ? requestBaseUrl.TrimEnd('/') + "/" : "";

        foreach (var (email, name) in users)
        {
            try
            {
                var hallo = string.IsNullOrWhiteSpace(name) ? "Hallo," : $"Hallo {name},";
                string subject, body;
                if (sso)
                {
                    subject = "Dein PassCircle-Zugang ist bereit";
                    var installerUrl = string.IsNullOrEmpty(url) ? "" : url + "api/update/client/download?platform=win";
                    var serverHost = url.TrimEnd('/');
                    body = hallo + "\n\n" +
                        "für dich wurde über Active Directory ein PassCircle-Konto eingerichtet. " +
                        "Du meldest dich mit deinem gewohnten Windows-/AD-Passwort an.\n\n" +
                        (string.IsNullOrEmpty(url) ? "" :
                            "So installierst du den PassCircle-Client (Administrator-Rechte nötig):\n" +
                            "1. Installationsprogramm herunterladen und ausführen: " + installerUrl + "\n" +
                            "   Der Client verbindet sich automatisch mit diesem Server. Falls doch nach der " +
                            "Serveradresse gefragt wird: " + serverHost + "\n" +
                            "2. Client öffnen und „AD-Anmeldung“ wählen.\n\n" +
                            "Alternativ direkt im Browser anmelden: " + url + "\n\n") +
                        "Anmeldung mit deinem AD-Benutzernamen (oder deiner E-Mail) und deinem Windows-Passwort.\n\n" +
                        "Viele Grüße\nPassCircle";
                }
                else
                {
                    subject = "Du wurdest zu PassCircle eingeladen";
                    body = $"{hallo}\n\n" +
                        "du wurdest zu PassCircle eingeladen. Bitte richte dein Konto mit einem eigenen " +
                        "Master-Passwort ein (Zero-Knowledge – nur du kennst dein Passwort). " +
                        $"Verwende dabei deine E-Mail-Adresse {email}.\n\n" +
                        (string.IsNullOrEmpty(url) ? "" : "Registrierung: " + url + "\n\n") +
                        "Viele Grüße\nPassCircle";
                }
                // Each recipient is sent separately. A failure is logged and the loop moves on to
                // the next user.
                await _mail.SendAsync(email, subject, body);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "AD-Import: Benachrichtigung an {Email} fehlgeschlagen", email);
            }
        }
    }

    /// <summary>Legt ein SSO-Konto an: eigenes RSA-Schlüsselpaar, privater Teil und
    /// symmetrischer Schlüssel serverseitig verwahrt (Escrow), Zugangsdaten leer.</summary>
    private void CreateSsoUser(AdUser ad)
    {
        // The key pair and the 32-byte symmetric key are generated on the server. Their Base64
        // forms are stored, with the private key and symmetric key protected by the escrow
        // protector, so AdLoginAsync can hand them back after a directory bind.
        using var rsa = RSA.Create(2048);
        var pub = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
        var priv = Convert.ToBase64String(rsa.ExportPkcs8PrivateKey());
        var symKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        // The account is only added to the context. RunAsync's SaveChangesAsync persists it.
        _db.Users.Add(new User
        {
            Email = ad.Email, Name = ad.Name,
            Enabled = true, IsApproved = true, IsAdmin = false,
            AdManaged = true, AdAuth = true,
            AdUpn = string.IsNullOrWhiteSpace(ad.Upn) ? null : ad.Upn.ToLowerInvariant(),
            AdSamAccountName = string.IsNullOrWhiteSpace(ad.SamAccountName) ? null : ad.SamAccountName.ToLowerInvariant(),
            PublicKey = pub,
            AdEscrowedKey = _escrow.Protect(symKey),
            AdEscrowedPrivateKey = _escrow.Protect(priv),
            KdfIterations = 0,
            MasterPasswordHashStored = "",
            ProtectedSymmetricKey = "",
        });
    }

    // ---------------- AD-Anmeldung ----------------

    public record AdLoginResult(User User, string SymKey, string? PrivateKey, string? PublicKey);

    /// <summary>Prüft Anmeldename+Passwort gegen das Verzeichnis und liefert bei Erfolg den
    /// PassCircle-Schlüssel. Anmeldename: E-Mail, UPN oder Benutzername des Kontos.</summary>
    public async Task<AdLoginResult?> AdLoginAsync(string identifier, string password)
    {
        // The identifier is matched in lower case, like the stored UPN and account name. For
        // example "DOM\\JDoe" becomes "dom\\jdoe", and the account-name part is "jdoe".
        var id = (identifier ?? "").Trim().ToLowerInvariant();
        if (id.Length == 0) return null;
        // DOMAIN\benutzer → nur der Benutzername-Teil zählt
        var sam = id.Contains('\\') ? id[(id.LastIndexOf('\\') + 1)..] : id;
        // Email and UPN are compared with the whole identifier. The account name is compared with
        // the part after the last backslash, or the whole identifier if there is none.
        var user = await _db.Users.FirstOrDefaultAsync(u => u.AdAuth &&
            (u.Email == id || u.AdUpn == id || (u.AdSamAccountName != null && u.AdSamAccountName == sam)));
        if (user == null)
        {
            // Diagnose: passt ein nicht-SSO-Konto (z.B. zuvor angelegtes lokales Testkonto)?
            var anyUser = await _db.Users.FirstOrDefaultAsync(u =>
                u.Email == id || (u.AdSamAccountName != null && u.AdSamAccountName == sam));
            _log.LogWarning(anyUser == null
                ? "AD-Anmeldung fehlgeschlagen: kein Konto zu „{Id}“ gefunden."
                : "AD-Anmeldung fehlgeschlagen: Konto „{Id}“ ist KEIN AD-SSO-Konto (AdAuth=false) – " +
                  "es meldet sich lokal an, nicht über AD. Konto in der Benutzerverwaltung löschen und AD neu synchronisieren.", id);
            return null;
        }
        // Every failure returns null without a reason. The cause only appears in the log.
        if (!user.Enabled || !user.IsApproved)
        {
            _log.LogWarning("AD-Anmeldung fehlgeschlagen: Konto {Email} ist deaktiviert oder nicht freigegeben.", user.Email);
            return null;
        }

        // Sign-in may discover a base DN but never stores it.
        var settings = await EnsureBaseDnAsync(await BuildSettingsAsync(), persist: false);

        // Mehrere Bind-Kennungen der Reihe nach probieren (Domain\Benutzername, Benutzername@Domain, UPN, E-Mail).
        // Greifbare Diagnose: bei Fehlschlag die konkret versuchten Kennungen loggen, damit
        // der Admin sieht, als wer das AD angefragt wurde und woran es scheiterte.
        var candidates = BuildBindCandidates(user, settings.BaseDn);
        string? usedPrincipal = null;
        // The first candidate the directory accepts wins. The rest are not tried.
        foreach (var principal in candidates)
        {
            _log.LogInformation("AD-Anmeldung: LDAP-Bind-Versuch für {Email} als „{Principal}“.", user.Email, principal);
            if (await _dir.ValidateUserAsync(settings, principal, password))
            {
                usedPrincipal = principal;
                break;
            }
        }
        if (usedPrincipal == null)
        {
            _log.LogWarning("AD-Anmeldung fehlgeschlagen für {Email}: keine der Bind-Kennungen [{Kandidaten}] wurde vom AD akzeptiert. " +
                "Ursache: falsches AD-Passwort, gesperrtes Konto, oder AD unter „{Host}“ nicht erreichbar.",
                user.Email, string.Join(", ", candidates), settings.Host);
            return null;
        }
        _log.LogInformation("AD-Anmeldung erfolgreich für {Email} als „{Principal}“.", user.Email, usedPrincipal);

        // The symmetric key is required, so an unreadable escrow entry fails the sign-in even
        // after a successful bind. The private key may come back null.
        var symKey = TryUnprotect(user.AdEscrowedKey);
        if (symKey == null)
        {
            _log.LogError("SSO-Escrow-Schlüssel für {Email} nicht lesbar", user.Email);
            return null;
        }
        var priv = TryUnprotect(user.AdEscrowedPrivateKey);
        return new AdLoginResult(user, symKey, priv, user.PublicKey);
    }

    /// <summary>Mögliche Bind-Kennungen eines SSO-Kontos, in empfohlener Reihenfolge:
    /// NT-Form (DOMAIN\benutzer), benutzer@domain, UPN, E-Mail – je nach dem, was das
    /// Konto liefert. Dublettenfrei.</summary>
    internal static IReadOnlyList<string> BuildBindCandidates(User user, string baseDn)
    {
        var domain = DnUtil.DomainLabel(baseDn);
        var netbios = NetbiosGuess(baseDn);

        var list = new List<string>();
        void add(string? v) { if (!string.IsNullOrWhiteSpace(v) && !list.Contains(v, StringComparer.OrdinalIgnoreCase)) list.Add(v); }

        var sam = user.AdSamAccountName;
        // Both account-name forms need a stored account name. Without one, only the UPN and email
        // are tried.
        if (!string.IsNullOrWhiteSpace(sam))
        {
            if (!string.IsNullOrWhiteSpace(netbios)) add(netbios + "\\" + sam);
            if (!string.IsNullOrWhiteSpace(domain)) add(sam + "@" + domain);
        }
        if (!string.IsNullOrWhiteSpace(user.AdUpn) && user.AdUpn.Contains('@')) add(user.AdUpn);
        add(user.Email);
        return list;
    }

    /// <summary>
    /// The first dot-separated label of DomainLabel's result is upper-cased and cut to at most 15
    /// characters. For example, a 20-character label keeps only its first 15 characters.
    /// </summary>
    private static string NetbiosGuess(string baseDn)
    {
        var domain = DnUtil.DomainLabel(baseDn);
        var first = domain.Split('.', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        if (first.Length > 15) first = first[..15];
        // Heuristik: AD-NetBIOS-Name = erste DNS-Label in Großbuchstaben,
        // entspricht der häufigsten Konfiguration.
        return first.ToUpperInvariant();
    }

    /// <summary>
    /// This uses the escrow protector, unlike Unprotect, which only reads the bind password. A
    /// failure is logged and becomes null.
    /// </summary>
    private string? TryUnprotect(string? enc)
    {
        if (string.IsNullOrEmpty(enc)) return null;
        try { return _escrow.Unprotect(enc); }
        catch (Exception ex) { _log.LogWarning(ex, "Escrow-Schlüssel konnte nicht entschlüsselt werden"); return null; }
    }

    /// <summary>Prüft Benutzername und Passwort direkt gegen das Verzeichnis (ohne Konto-Zuordnung).</summary>
    public bool ValidateUser(string userName, string password)
    {
        // This blocks the calling thread until settings, base DN resolution and the bind check
        // finish. The base DN is never stored.
        var settings = EnsureBaseDnAsync(BuildSettingsAsync().GetAwaiter().GetResult(), persist: false).GetAwaiter().GetResult();
        return _dir.ValidateUserAsync(settings, userName, password).GetAwaiter().GetResult();
    }

    /// <summary>AD-Zugangsdaten für den Export, verschlüsselt mit dem übergebenen Schlüssel.</summary>
    public static byte[] ProtectCredential(byte[] key, string? user, string? password, string? server, string useSsl, string? baseDn)
        => CryptoCompat.Seal(key, System.Text.Json.JsonSerializer.Serialize(new { user, password, server, useSsl, baseDn }));
}
