/*
 * Extends the partial SettingsService with setup, mail and send-expiry settings, all stored as
 * string rows through GetAsync and SetAsync. Mail values round-trip: SaveMailSettingsAsync writes
 * trimmed strings under Email:* keys, and GetMailSettingsAsync reads them back with a port
 * fallback of 25, reporting only whether a password exists.
 */
using PasswortSafe.Shared;

namespace PasswortSafe.Server.Services;

/// <summary>Einrichtung, Mailversand (dieselben Schlüssel wie <see cref="EmailService"/>), Versand-Frist.</summary>
public partial class SettingsService
{
    /// <summary>
    /// SetupGuard.IsCompleteAsync reads this key directly and counts setup as complete only when
    /// the value parses as true.
    /// </summary>
    public const string SetupCompleteKey = "Setup:Complete";

    /// <summary>Entfernt eine Einstellung (danach gilt wieder der Standardwert).</summary>
    public async Task RemoveAsync(string key)
    {
        // The lookup is by key; a missing setting returns without saving.
        var e = await _db.Settings.FindAsync(key);
        if (e is null) return;
        _db.Settings.Remove(e);
        await _db.SaveChangesAsync();
    }

    /// <summary>Fehler, wenn kein Mailserver eingerichtet ist, sonst null.</summary>
    public async Task<ApiError?> CheckMailConfigAsync()
    {
        // SaveMailSettingsAsync stores a cleared server as an empty string, which this check
        // treats as missing.
        if (string.IsNullOrWhiteSpace(await GetAsync("Email:Server")))
            return new ApiError("Bitte zuerst den Mailserver einrichten.", "mail_missing");
        // An absent port falls back to "25" and passes. Values such as "0", "70000" or "abc" fail
        // with mail_port.
        if (!int.TryParse(await GetAsync("Email:Port", "25"), out var port) || port is < 1 or > 65535)
            return new ApiError("Der Port des Mailservers ist ungültig.", "mail_port");
        return null;
    }

    public Task SetSetupCompleteAsync(bool complete) => SetAsync(SetupCompleteKey, complete ? "true" : "false");

    /// <summary>
    /// A port that cannot be parsed is shown as 25, which can hide a bad stored value that
    /// CheckMailConfigAsync would reject.
    /// </summary>
    public async Task<MailSettingsDto> GetMailSettingsAsync() => new(
        await GetAsync("Email:Server"),
        int.TryParse(await GetAsync("Email:Port"), out var port) ? port : 25,
        await GetAsync("Email:User"),
        !string.IsNullOrEmpty(await GetAsync("Email:Password")),
        await GetBoolAsync("Email:Ssl", false),
        await GetAsync("Email:SenderMail"),
        await GetAsync("Email:SenderName"));

    public async Task SaveMailSettingsAsync(SaveMailSettingsRequest req)
    {
        // Null fields are stored as empty strings rather than removed, so the Email:* keys exist
        // after every save.
        await SetAsync("Email:Server", req.Server?.Trim() ?? "");
        // A missing port is stored as "25", so after a save the read side no longer needs its
        // fallback.
        await SetAsync("Email:Port", (req.Port ?? 25).ToString());
        await SetAsync("Email:User", req.User?.Trim() ?? "");
        // Kennwort nur bei Angabe ändern: null = beibehalten, "" = löschen.
        if (req.Password is not null) await SetAsync("Email:Password", req.Password);
        await SetAsync("Email:Ssl", req.Ssl ? "true" : "false");
        await SetAsync("Email:SenderMail", req.SenderMail?.Trim() ?? "");
        await SetAsync("Email:SenderName", req.SenderName?.Trim() ?? "");
    }

    /// <summary>Voreingestellte Gültigkeit eines sicheren Versands in Stunden (Send:DefaultExpiryHours, 1–720, Standard 24).</summary>
    public async Task<int> GetDefaultSendExpiryHoursAsync() =>
        int.TryParse(await GetAsync("Send:DefaultExpiryHours"), out var h) ? Math.Clamp(h, 1, 720) : 24;
}
