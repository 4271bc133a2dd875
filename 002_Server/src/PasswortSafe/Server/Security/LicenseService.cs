using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PasswortSafe.Server.Services;

namespace PasswortSafe.Server.Security;

/// <summary>Lizenz: 30-Tage-Demo, dauerhafter Full-Key mit optionaler Benutzer-Obergrenze und Ablaufdatum (Ed. Public).
///  Key-Format bleibt kompatibel ("exp" optional). Anti-Manipulation: Best-Of(Datei, DB),
///  LastSeen nur vorwärts, Datum darf nie +6 h vor LastSeen liegen, Demo läuft immer
///  aus FirstRun.</summary>
public class LicenseService : IHostedService
{
    public const int TrialDays = 30;

    // RSA-2048, öffentlicher Schlüssel zur Prüfung der Lizenzschlüssel
    private const string PublicKeyB64 = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAtdiYdBAiXmalWD9oWETAN//qbzvlKzqZlbRIG1EpuuKEVUY9rWyqg4SSf9FUjTiB4j9N1yS0qo7B06dJU983iVNj3Yi/t4GdyJGl4AbwMD/fksC4QbmWIJ7w1XQw7M4+PdL+1ixTEK0e/jy3XWGAiJgk6V6PUleAWfxhnlnrEpX53W5oKN1zqu9i8I1w2SuCocGp/DKfo2RuJcqvc6qILNmg7pHMH2hos3Q5m7unxl2qUfpwKBsLZBnV/U9w4LwZU4EiVszR94Din3BdpqGXAOoixR9Qv2gC/zo3i6bYgxPS8hqcJmTjCyTIwBgHTmJPkUQWI9oDBOuWdtxpjLDLdQIDAQAB";
    private readonly string _file; // ProgramData\PassCircle\license.json (Install-spezifisch)
    private DateTimeOffset _firstRun = DateTimeOffset.UtcNow;
    private DateTimeOffset _maxSeenUtc = DateTimeOffset.UtcNow;  // höchste erkannte Uhrzeit→LastSeen
    private bool _tampered;
    private bool _licensed;
    private string? _licensee;
    private int _maxUsers;                 // >0 = max. Anzahl Konten (Admin + Benutzer), 0 = unbegrenzt
    private DateTimeOffset? _validUntil;  // null = kein Ablaufdatum (dauerhaft)

    public bool IsTrial => false;
    /// <summary>
    /// The key's user count excludes the admin, so "usr":5 allows 6 accounts in total; an
    /// unlicensed or unlimited key returns null.
    /// </summary>
    public int? MaxTotalAccounts => _licensed && _maxUsers > 0 ? _maxUsers + 1 : null;   // +1 für Admin
    public string? Licensee => _licensee;

    public LicenseService()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PassCircle");
        Directory.CreateDirectory(dir); _file = Path.Combine(dir, "license.json");
    }

    private readonly IServiceScopeFactory? _scopes;

    public LicenseService(IServiceScopeFactory scopes) : this() => _scopes = scopes;

    /// <summary>Beim Start des Hosts: Lizenzstand aus Datei und Datenbank einlesen.</summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (_scopes is null) return;
        using var scope = _scopes.CreateScope();
        await InitializeAsync(scope.ServiceProvider.GetRequiredService<SettingsService>());
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public async Task InitializeAsync(SettingsService settings)
    {
        // Zeitstempel aus Datei + DB lesen; Key: besserer der beiden (falscher DB-Key ließe sonst eine gültige Lizenz verfallen)
        var (fileFirst, fileLast, fileKey) = ReadFile();
        var dbFirst = Parse(await settings.GetAsync("License:FirstRunUtc"));
        var dbLast  = Parse(await settings.GetAsync("License:LastSeenUtc"));
        var key = await settings.GetAsync("License:Key");
        // The earliest known FirstRun wins, so deleting either the file or the DB entry cannot
        // restart the demo.
        _firstRun = new[] { fileFirst, dbFirst }.Where(x => x.HasValue).Select(x => x.Value).DefaultIfEmpty(DateTimeOffset.UtcNow).Min();
        // The latest LastSeen wins. default means neither store had a value.
        var lastSeen = new[] { fileLast, dbLast }.Where(x => x.HasValue).Select(x => x.Value).DefaultIfEmpty().Max();
        // Tampering-Erkennung (vor Neusetzen der Zeitstempel): LastSeen weit in der Zukunft → Uhr zurückgedreht
        if (lastSeen != default && DateTimeOffset.UtcNow < lastSeen.AddHours(-6)) _tampered = true;
        // Key: zuerst gültigen Key wählen; der gültige gewinnt gegen falschen/manipulierten
        var bestKey = PickBestKey(fileKey, key); ApplyKey(bestKey);
        var now = DateTimeOffset.UtcNow;
        if (now > _maxSeenUtc) _maxSeenUtc = now;
        if (lastSeen != default && lastSeen > _maxSeenUtc) _maxSeenUtc = lastSeen;
        await settings.SetAsync("License:FirstRunUtc", _firstRun.ToString("o"));
        await settings.SetAsync("License:LastSeenUtc", now.ToString("o"));  // WICHTIG: Rücksetzung der Uhr wird über DB erkannt
        // The key is stored back only when valid, so a bad key in one store never overwrites a
        // good one.
        if (_licensed && string.IsNullOrEmpty(bestKey) == false) await settings.SetAsync("License:Key", bestKey!);
        WriteFile(_firstRun, now, bestKey);
    }

    /// <summary>
    /// A valid key beats an invalid one. Between two valid keys, the later expiry wins, and no
    /// expiry ranks as MaxValue. If neither is valid, a is kept, or b when a is null.
    /// </summary>
    private static string? PickBestKey(string? a, string? b)
    {
        // Welchen Key behalten? Halte den, der lizenziert ist und dessen Ablauf am weitesten reicht
        static DateTimeOffset? Rank(string? k)
        {
            if (string.IsNullOrWhiteSpace(k) || !Verify(k!, out var info)) return null;
            return info.ValidUntil ?? DateTimeOffset.MaxValue;
        }
        var ra = Rank(a); var rb = Rank(b);
        if (ra != null && rb != null) return ra >= rb ? a : b;
        return ra != null ? a : rb != null ? b : a ?? b;
    }

    public async Task<(bool ok, string? error, string? licensee)> ActivateAsync(string key, SettingsService settings)
    {
        if (string.IsNullOrWhiteSpace(key) || !Verify(key, out var info)) return (false, "Ungültiger Lizenzschlüssel.", null);
        // Eine bereits beim Aktivieren abgelaufene Lizenz wollen wir den Nutzer gar nicht erst verlängern
        // lassen — klarer als ihn danach sofort in den "abgelaufen"-Zustand zu schicken.
        if (info.ValidUntil.HasValue && DateTimeOffset.UtcNow.UtcDateTime.Date > info.ValidUntil.Value.UtcDateTime.Date)
            return (false, $"Dieser Lizenzschlüssel ist bereits abgelaufen (gültig bis {info.ValidUntil:dd.MM.yyyy}).", null);
        // Successful activation clears the tamper flag.
        _licensed = true; _licensee = info.Licensee; _maxUsers = info.MaxUsers; _validUntil = info.ValidUntil; _tampered = false;
        _maxSeenUtc = DateTimeOffset.UtcNow;
        await settings.SetAsync("License:Key", key.Trim());
        await settings.SetAsync("License:LastSeenUtc", _maxSeenUtc.ToString("o"));
        WriteFile(_firstRun, _maxSeenUtc, key.Trim());
        return (true, null, info.Licensee);
    }

    /// <summary>
    /// Aktivierung über /api/activate-license: dasselbe wie <see cref="ActivateAsync"/>. Liefert bei Erfolg den
    /// Lizenznehmer ("" ohne Angabe im Schlüssel), sonst null. Aktivierungscode und Setup-Token haben im
    /// Schlüsselformat keine Entsprechung: der signierte Schlüssel allein entscheidet.
    /// </summary>
    public async Task<string?> TryActivate(string licenseKey, string? activationCode, string? setupToken, SettingsService settings)
    {
        var (ok, _, licensee) = await ActivateAsync(licenseKey, settings);
        return ok ? licensee ?? "" : null;
    }

    public PasswortSafe.Shared.LicenseStatusDto Status()
    {
        if (Edition.IsPrivate) return new("free", false, -1, false, null, 0, null);   // Private: kostenlos, unbegrenzt
        var now = DateTimeOffset.UtcNow;
        // Each call ratchets the highest seen time forward; a current time more than 6 h below it
        // marks tampering for the rest of the process.
        if (now > _maxSeenUtc) _maxSeenUtc = now; else if (now < _maxSeenUtc.AddHours(-6)) _tampered = true;
        if (_licensed)
        {
            // Tampering expires only keys that have an expiry date; permanent keys stay valid.
            var licExpired = _validUntil.HasValue && (now.UtcDateTime.Date > _validUntil.Value.UtcDateTime.Date || _tampered);
            // Days are counted to the end of the expiry day, e.g. 10:00 on the day before exp
            // gives ceil(1.58) = 2. Permanent keys report -1.
            var licDays = _validUntil.HasValue ? Math.Max(0, (int)Math.Ceiling((_validUntil.Value.UtcDateTime.Date.AddDays(1) - now.UtcDateTime).TotalDays)) : -1;
            return new("full", IsTrial, licExpired ? 0 : licDays, licExpired, _licensee, _maxUsers, _validUntil);
        }
        if (!IsTrial)   // Full-Edition ohne Key: kein Demo-Zeitfenster
            return new("full", false, -1, false, null, 0, null);
        var days = (DateTimeOffset.UtcNow - _firstRun).TotalDays;
        var left = (int)Math.Ceiling(TrialDays - days);
        // The demo runs from the earliest FirstRun. For example, 29.2 days used gives 1 day left,
        // and 30.0 days counts as expired.
        var expired = _tampered || days >= TrialDays;
        return new("trial", true, expired ? 0 : Math.Max(0, left), expired, null, 0, null);
    }

    public bool IsExpired => Status().Expired;

    // ---- intern ----
    private void ApplyKey(string? key)
    {
        // All licence fields are reset first, so an invalid key leaves the unlicensed state.
        _licensed = false; _licensee = null; _maxUsers = 0; _validUntil = null;
        if (!string.IsNullOrWhiteSpace(key) && Verify(key, out var info))
        { _licensed = true; _licensee = info.Licensee; _maxUsers = info.MaxUsers; _validUntil = info.ValidUntil; }
    }

    // Key-Format: "<base64url(PAYLOAD)>.<base64url(SIG)>".
    // PAYLOAD = JSON {"ed":"full","lic":"<Name>","usr":<MaxUsers>,"exp":"<ISO-Datum optional>"}; usr<=0 / exp fehlt = unbegrenzt / dauerhaft.
    private static bool Verify(string key, out LicenseInfo info)
    {
        info = default;
        try
        {
            var parts = key.Trim().Split('.');
            if (parts.Length != 2) return false;
            var payload = B64UrlDecode(parts[0]);
            var sig = B64UrlDecode(parts[1]);
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyB64), out _);
            // The signature covers the raw payload bytes, so the JSON is parsed only after
            // verification.
            if (!rsa.VerifyData(payload, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return false;
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            if (root.GetProperty("ed").GetString() != "full") return false;       // nur Full-Key
            var lic = root.TryGetProperty("lic", out var l) ? l.GetString() : null;
            // A missing, non-integer or non-positive usr value means unlimited (0).
            var usr = root.TryGetProperty("usr", out var u) && u.TryGetInt32(out var uv) && uv > 0 ? uv : 0;
            DateTimeOffset? exp = null;
            // An exp without an offset is read as UTC; one that fails to parse is treated as no
            // expiry.
            if (root.TryGetProperty("exp", out var e) && DateTimeOffset.TryParse(e.GetString(), null, System.Globalization.DateTimeStyles.AssumeUniversal, out var expDt)) exp = expDt;
            info = new LicenseInfo(lic, usr, exp);
            return true;
        }
        catch { return false; }
    }

    private (DateTimeOffset? first, DateTimeOffset? last, string? key) ReadFile()
    {
        try { if (!File.Exists(_file)) return (null, null, null);
              using var doc = JsonDocument.Parse(File.ReadAllText(_file)); var root = doc.RootElement;
              return (Parse(root.TryGetProperty("firstRunUtc", out var f) ? f.GetString() : null),
                      Parse(root.TryGetProperty("lastSeenUtc", out var t) ? t.GetString() : null),
                      root.TryGetProperty("key", out var k) ? k.GetString() : null); }
        catch { return (null, null, null); }
    }
    private void WriteFile(DateTimeOffset first, DateTimeOffset last, string? key)
    {
        try { File.WriteAllText(_file, JsonSerializer.Serialize(new { firstRunUtc = first.ToString("o"), lastSeenUtc = last.ToString("o"), key = key })); } catch { }
    }
    private static DateTimeOffset? Parse(string? s) => DateTimeOffset.TryParse(s, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : null;
    private static byte[] B64UrlDecode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding that base64url drops; a length of 1 mod 4 is left as is and fails
        // in decoding.
        switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
        return Convert.FromBase64String(s);
    }

    private readonly record struct LicenseInfo(string? Licensee, int MaxUsers, DateTimeOffset? ValidUntil);
}
