using System.Net;
using System.Net.Mail;
using System.Text.Json;

namespace PasswortSafe.Server.Services;

/// <summary>
/// E-Mail-Versand per SMTP. Einstellungen (Email:Server, Email:Port, Email:User, Email:Password,
/// Email:Ssl, Email:SenderMail, Email:SenderName) aus der Tabelle Settings, sonst aus der Konfiguration.
/// </summary>
public class EmailService(IServiceScopeFactory scopes, IConfiguration cfg)
{
    /// <summary>Einstellung aus der Tabelle Settings, sonst aus der Konfiguration.</summary>
    public async Task<string?> GetAsync(string key)
    {
        // SettingsService comes from a new scope on every call, so each setting is read
        // separately.
        using var scope = scopes.CreateScope();
        // A value from the Settings table wins. The configuration is used only when the table
        // gives null.
        return await scope.ServiceProvider.GetRequiredService<SettingsService>().GetAsync(key) ?? cfg[key];
    }

    /// <summary>
    /// Mail counts as enabled as soon as any non-blank server name is set.
    /// </summary>
    public async Task<bool> IsEnabledAsync() => !string.IsNullOrWhiteSpace(await GetAsync("Email:Server"));

    public async Task SendAsync(string to, string subject, string body)
    {
        // Without Email:Server in either source, sending throws. SendTestAsync turns that into an
        // error message.
        var server = await GetAsync("Email:Server") ?? throw new InvalidOperationException("Kein SMTP-Server eingerichtet.");
        // A missing or non-numeric port falls back to 25.
        var port = int.TryParse(await GetAsync("Email:Port"), out var p) ? p : 25;
        var user = await GetAsync("Email:User");
        var from = await GetAsync("Email:SenderMail") ?? "passcircle@localhost";
        // SSL is on only when Email:Ssl parses as true. Any other value, or none, leaves it off.
        using var smtp = new SmtpClient(server, port) { EnableSsl = bool.TryParse(await GetAsync("Email:Ssl"), out var ssl) && ssl };
        // Credentials are set only when a user name is configured. Otherwise the client sends
        // without logging in.
        if (!string.IsNullOrWhiteSpace(user))
            smtp.Credentials = new NetworkCredential(user, await GetAsync("Email:Password"));
        using var msg = new MailMessage(new MailAddress(from, await GetAsync("Email:SenderName") ?? "PassCircle"), new MailAddress(to))
        { Subject = subject, Body = body };
        await smtp.SendMailAsync(msg);
    }

    /// <summary>Test-Mail mit den gespeicherten Einstellungen; bei Fehler die Meldung des Versands.</summary>
    public async Task<(bool ok, string? error)> SendTestAsync(string? to)
    {
        // The address is checked after trimming, and the same trimmed value is used for sending.
        if (string.IsNullOrWhiteSpace(to) || !MailAddress.TryCreate(to.Trim(), out _))
            return (false, "Bitte eine gültige Empfänger-Adresse angeben.");
        try
        {
            await SendAsync(to.Trim(), "PassCircle: Test-E-Mail",
                "Hallo,\n\ndiese Test-E-Mail bestätigt, dass der Mailversand von PassCircle funktioniert.\n\nPassCircle");
            return (true, null);
        }
        catch (Exception ex)
        {
            // When there is an inner exception, its message is reported instead of the outer one.
            return (false, "Versand fehlgeschlagen: " + (ex.InnerException?.Message ?? ex.Message));
        }
    }

    /// <summary>SMTP-Zugangsdaten für den Export, verschlüsselt mit dem Schlüssel credential.key im Datenordner.</summary>
    public static byte[] ProtectCredential(string? server, string? port, string? user, string? password, string ssl,
        string? senderMail, string? senderName, string? senderEmail, string? domain)
    {
        // The key file is created with 32 random bytes on first use and reused afterwards.
        // Replacing it makes earlier exports unreadable with the new key.
        var keyPath = PathHelper.DataFile("credential.key");
        if (!File.Exists(keyPath)) File.WriteAllBytes(keyPath, CryptoCompat.RandomBytes(32));
        // The JSON property names are the parameter names, so the side reading the export must
        // expect exactly these names.
        return CryptoCompat.Seal(File.ReadAllBytes(keyPath), JsonSerializer.Serialize(
            new { server, port, user, password, ssl, senderMail, senderName, senderEmail, domain }));
    }
}
