using PasswortSafe.Shared;

namespace PasswortSafe.Server.Services;

/// <summary>
/// Stand des über die Verwaltung gestarteten AD-Abgleichs (Singleton): läuft gerade einer,
/// und das Ergebnis des letzten Laufs samt Einzelaktionen. Das dauerhafte Protokoll liegt in
/// der Tabelle AdSyncLogs.
/// </summary>
public class AdSyncStateService
{
    private int _running;

    public bool Running => Volatile.Read(ref _running) == 1;

    public AdSyncRunDto? LastRun { get; private set; }

    /// <summary>Belegt den Lauf; false, wenn bereits ein Abgleich läuft.</summary>
    public bool TryBegin() => Interlocked.CompareExchange(ref _running, 1, 0) == 0;

    /// <summary>Gibt den Lauf frei und merkt sich sein Ergebnis.</summary>
    public void Complete(AdSyncResultDto result)
    {
        LastRun = new AdSyncRunDto(DateTimeOffset.UtcNow, result);
        Volatile.Write(ref _running, 0);
    }
}

/// <summary>Prüfungen gegen das Verzeichnis für die Verwaltung (Anmeldetest, Namens-Suche).</summary>
public class AdVerificationService(AdService ad)
{
    /// <summary>Meldet Benutzername und Passwort direkt beim Verzeichnis an (ohne PassCircle-Konto).</summary>
    public AdAuthTestResultDto Verify(string? username, string? password)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            return new AdAuthTestResultDto(false, "Bitte Benutzername und Passwort angeben.");
        return ad.ValidateUser(username.Trim(), password)
            ? new AdAuthTestResultDto(true, "Anmeldung am Verzeichnis erfolgreich.")
            : new AdAuthTestResultDto(false, "Anmeldung am Verzeichnis fehlgeschlagen (Benutzername/Passwort prüfen).");
    }

    /// <summary>
    /// Sucht einen Gruppen-Namen im Verzeichnis. Das Verzeichnis-Backend (IDirectoryService) kennt keine
    /// Sicherheitsgruppen, nur OUs/Container und deren Benutzer: gesucht wird daher unter den OUs und
    /// Containern (DN oder Name), gemeldet werden die Treffer mit ihren Benutzern.
    /// </summary>
    public async Task<AdGroupLookupResultDto> LookupGroupAsync(string? name)
    {
        var q = (name ?? "").Trim();
        if (q.Length == 0)
            return new AdGroupLookupResultDto(q, false, "Bitte einen Namen angeben.", new());

        // "Vertrieb" trifft "OU=Vertrieb,…" ebenso wie den angezeigten Namen; ein vollständiger DN trifft genau.
        var hits = (await ad.ListOusAsync()).Where(o =>
            o.Dn.Equals(q, StringComparison.OrdinalIgnoreCase) ||
            o.Name.Equals(q, StringComparison.OrdinalIgnoreCase) ||
            DnUtil.FirstRdnValue(o.Dn).Equals(q, StringComparison.OrdinalIgnoreCase)).ToList();
        if (hits.Count == 0)
            return new AdGroupLookupResultDto(q, false,
                "Keine OU und kein Container mit diesem Namen gefunden. Sicherheitsgruppen kann das Verzeichnis-Backend nicht abfragen.", new());

        var matches = new List<AdGroupMatchDto>();
        foreach (var ou in hits)
        {
            var users = await ad.ListUsersAsync(new[] { ou.Dn });
            matches.Add(new AdGroupMatchDto(ou.Dn, ou.Name, users.Select(u => u.Email).ToArray()));
        }
        return new AdGroupLookupResultDto(q, true, $"{matches.Count} Treffer.", matches);
    }
}

/// <summary>OU-Abgleich (registriert, derzeit ohne eigene Aufrufer).</summary>
public class AdOuComparerService;

/// <summary>
/// Einstellungen des AD-Abgleichsdienstes (Schlüssel Ad:Match*). Die Standardwerte beschreiben, was
/// AdService beim Abgleich tut: Zuordnung über die E-Mail (mail), Richtung AD → PassCircle, neue Konten
/// anlegen bzw. einladen, im AD entfernte Konten sperren, Unter-OUs einbeziehen.
/// </summary>
public class AdMatchSettingsService(SettingsService settings)
{
    public string MatchAttribute => settings.Get("Ad:MatchAttribute", "mail") ?? "mail";
    public string? Seed => settings.Get("Ad:MatchSeed");
    public string Direction => settings.Get("Ad:MatchDirection", "ad-to-passcircle") ?? "ad-to-passcircle";
    public string? GroupsCsv => settings.Get("Ad:MatchGroupsCsv");
    public string? OusCsv => settings.Get("Ad:MatchOusCsv");
    public bool OuRecursive => Bool("Ad:MatchOuRecursive", true);
    public bool CreateUsers => Bool("Ad:MatchCreateUsers", true);
    public bool RemoveUsers => Bool("Ad:MatchRemoveUsers", true);
    public bool GreylistRemovals => Bool("Ad:MatchGreylistRemovals", false);

    private bool Bool(string key, bool fallback) => bool.TryParse(settings.Get(key), out var b) ? b : fallback;
}

/// <summary>HTTP-Zugang (unverschlüsselter Port) in den Einstellungen: Server:HttpPort, Server:HttpDisabled.</summary>
public static class HttpSettingsExtensions
{
    /// <summary>Standard-Port wie im Host (Program.cs, Server:HttpPort).</summary>
    public const int DefaultHttpPort = 5055;

    /// <summary>Gespeicherte Werte; ohne gespeicherten Port der aus der Konfiguration (sonst Standard).</summary>
    public static async Task<HttpSettingsDto> GetHttpSettingsAsync(this SettingsService settings, IConfiguration? config = null) => new(
        int.TryParse(await settings.GetAsync("Server:HttpPort"), out var port) ? port
            : int.TryParse(config?["Server:HttpPort"], out var configured) ? configured : DefaultHttpPort,
        await settings.GetBoolAsync("Server:HttpDisabled", false));

    public static Task SetHttpDisabledAsync(this SettingsService settings, bool disabled) =>
        settings.SetAsync("Server:HttpDisabled", disabled.ToString());
}
