/*
 * Serves the signed-in user's account routes. Each handler first resolves the caller through
 * CurrentUserAsync and answers 401 when the token's user id is missing, unknown or disabled.
 * Handlers change the tracked User, and for password changes its refresh tokens, then persist with
 * SaveChangesAsync on the shared AppDbContext. The mail-code flow spans several calls.
 * StartRecoveryLogin2Fa stores a protected six-digit code with an expiry and an attempt counter.
 * PostLogin2Fa or PostEmail2Fa then consume it through CheckMailCode, which changes the user but
 * leaves saving to its caller.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Security;
using PasswortSafe.Server.Services;
using PasswortSafe.Shared;

namespace PasswortSafe.Server.Features.Auth;

/// <summary>
/// Konto-Routen des angemeldeten Benutzers: Schlüsselpaar, Name, Master-Passwort, Wiederherstellungsschlüssel
/// und die Zwei-Faktor-Bestätigung per Authenticator-Code, E-Mail-Code oder Wiederherstellungsschlüssel.
/// </summary>
public static class AuthEndpointsService
{
    /// <summary>
    /// Used both for the expiry and in the mail text, so the mail states the lifetime the code
    /// actually has.
    /// </summary>
    private const int MailCodeMinutes = 10;
    /// <summary>
    /// CheckMailCode tests this limit before comparing and again after a miss. That way the fifth
    /// wrong entry clears the code immediately.
    /// </summary>
    private const int MailCodeMaxAttempts = 5;

    /// <summary>Aktiver Benutzer zum Token, sonst null (dann antwortet die Route mit 401).</summary>
    internal static async Task<User?> CurrentUserAsync(ClaimsPrincipal principal, AppDbContext db)
    {
        // A missing or non-Guid NameIdentifier claim returns null without querying the database.
        if (!Guid.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var id)) return null;
        var user = await db.Users.FindAsync(id);
        // Disabled accounts are treated like unknown ones, so a still-valid token of a disabled
        // user gets 401 on every route here.
        return user is { Enabled: true } ? user : null;
    }

    /// <summary>Hinterlegt das Schlüsselpaar (öffentlich + geschützt privat); ein vorhandenes wird nicht ersetzt,
    /// weil die Abteilungsschlüssel mit dem öffentlichen Schlüssel verschlüsselt sind.</summary>
    public static async Task<IResult> SetKeysAsync(SetKeysRequest req, ClaimsPrincipal principal, AppDbContext db)
    {
        var user = await CurrentUserAsync(principal, db);
        if (user is null) return Results.Unauthorized();
        // Both keys must be supplied together; a whitespace-only value counts as missing.
        if (string.IsNullOrWhiteSpace(req.PublicKey) || string.IsNullOrWhiteSpace(req.ProtectedPrivateKey))
            return Results.BadRequest(new ApiError(ErrorMessageService.KeysRequired));
        // Only the public key is tested for an existing pair. Once it is set, every later call
        // gets 409 and both stored values stay unchanged.
        if (!string.IsNullOrEmpty(user.PublicKey))
            return Results.Conflict(new ApiError(ErrorMessageService.KeysAlreadySet));
        user.PublicKey = req.PublicKey;
        user.ProtectedPrivateKey = req.ProtectedPrivateKey;
        await db.SaveChangesAsync();
        return Results.NoContent();
    }

    public static async Task<IResult> UpdateNameAsync(SetNameRequest req, ClaimsPrincipal principal, AppDbContext db)
    {
        var user = await CurrentUserAsync(principal, db);
        if (user is null) return Results.Unauthorized();
        // Whitespace-only input trims to empty and clears the name to null. The limit applies
        // after trimming: "  Anna  " stores "Anna", while 101 non-blank characters are rejected.
        var name = req.Name?.Trim();
        if (name?.Length > 100) return Results.BadRequest(new ApiError(ErrorMessageService.NameTooLong));
        user.Name = string.IsNullOrEmpty(name) ? null : name;
        await db.SaveChangesAsync();
        return Results.NoContent();
    }

    /// <summary>
    /// Neues Master-Passwort: prüft den aktuellen Hash, speichert den neuen (ServerPasswordHasher) mit dem neu
    /// verschlüsselten Tresor-Schlüssel. Der neue Hash macht die Geräte-Token ungültig (ihr Stempel hängt daran);
    /// die Refresh-Token werden widerrufen.
    /// </summary>
    public static async Task<IResult> LoginChangePassword(ChangePasswordRequest req, ClaimsPrincipal principal, AppDbContext db,
        ServerPasswordHasher hasher, EmailService email)
    {
        var user = await CurrentUserAsync(principal, db);
        if (user is null) return Results.Unauthorized();
        // Accounts that authenticate through AD get 400 before any hash is checked.
        if (user.AdAuth) return Results.BadRequest(new ApiError(ErrorMessageService.AdAccount));
        // The current hash is verified before the new values are validated, so a wrong password is
        // reported even when the request is also incomplete.
        if (string.IsNullOrWhiteSpace(req.CurrentMasterPasswordHash) || !hasher.Verify(req.CurrentMasterPasswordHash, user.MasterPasswordHashStored))
            return Results.BadRequest(new ApiError(ErrorMessageService.WrongMasterPassword));
        if (string.IsNullOrWhiteSpace(req.NewMasterPasswordHash) || string.IsNullOrWhiteSpace(req.NewProtectedSymmetricKey))
            return Results.BadRequest(new ApiError(ErrorMessageService.ChangePasswordIncomplete));

        // The client-supplied hash is hashed again on the server. The new protected symmetric key
        // replaces the old one in the same save.
        user.MasterPasswordHashStored = hasher.Hash(req.NewMasterPasswordHash);
        user.ProtectedSymmetricKey = req.NewProtectedSymmetricKey;
        if (!string.IsNullOrWhiteSpace(req.NewProtectedPrivateKey)) user.ProtectedPrivateKey = req.NewProtectedPrivateKey;
        // The stored iteration count stays unchanged when the value is null, zero or negative.
        if (req.KdfIterations is > 0) user.KdfIterations = req.KdfIterations.Value;
        var now = DateTimeOffset.UtcNow;
        // Only still-active refresh tokens are stamped, with the same time the mail reports. They
        // are saved together with the new password.
        foreach (var refresh in await db.RefreshTokens.Where(r => r.UserId == user.Id && r.RevokedAt == null).ToListAsync())
            refresh.RevokedAt = now;
        await db.SaveChangesAsync();

        // Hinweis-Mail; ein Versandfehler macht die gespeicherte Änderung nicht rückgängig.
        await NotificationMail.TrySendAsync(email, user.Email, "Dein Master-Passwort wurde geändert",
            "Hallo,\n\ndas Master-Passwort deines PassCircle-Kontos wurde soeben geändert "
            + $"(Zeitpunkt: {now:yyyy-MM-dd HH:mm} UTC). Angemeldete Geräte müssen sich neu anmelden.\n\n"
            + "Warst du das nicht? Dann informiere bitte umgehend deinen Administrator.\n\nPassCircle");
        return Results.NoContent();
    }

    /// <summary>Setzt den Wiederherstellungsschlüssel (nach Prüfung des Master-Passworts); gespeichert werden nur
    /// Salz und Hash – dieselben, die /api/security/recover prüft.</summary>
    public static async Task<IResult> SetRecoveryKeyAsync(ClaimsPrincipal principal, AppDbContext db, SetRecoveryKeyRequest req)
    {
        var user = await CurrentUserAsync(principal, db);
        if (user is null) return Results.Unauthorized();
        // This is the same master-password check as in LoginChangePassword, but here AD accounts
        // are not turned away.
        if (string.IsNullOrWhiteSpace(req.MasterPasswordHash) || !new ServerPasswordHasher().Verify(req.MasterPasswordHash, user.MasterPasswordHashStored))
            return Results.BadRequest(new ApiError(ErrorMessageService.WrongMasterPassword));
        // The key is trimmed before the length check and before hashing, so surrounding spaces
        // neither count toward the 16 characters nor change the stored hash. PostLogin2Fa trims
        // the same way before verifying.
        var key = req.RecoveryKey?.Trim() ?? "";
        if (key.Length < 16) return Results.BadRequest(new ApiError(ErrorMessageService.RecoveryKeyTooShort));
        (user.RecoverySalt, user.RecoveryCodeHash) = CryptoCompat.HashPassword(key);
        await db.SaveChangesAsync();
        return Results.NoContent();
    }

    public static async Task<IResult> GetRecoveryStatusAsync(ClaimsPrincipal principal, AppDbContext db)
    {
        var user = await CurrentUserAsync(principal, db);
        if (user is null) return Results.Unauthorized();
        // HasRecoveryCode reflects the hash written by SetRecoveryKeyAsync. HasRecoveryKey reads a
        // separate RecoveryKey field that this class does not write.
        return Results.Ok(new RecoveryStatusDto(!string.IsNullOrEmpty(user.RecoveryCodeHash), !string.IsNullOrEmpty(user.RecoveryKey)));
    }

    /// <summary>
    /// Ersatz für die Authenticator-App: sendet einen 6-stelligen Code an die E-Mail-Adresse des Kontos.
    /// Der Code liegt geschützt (TwoFactorProtector) mit Ablauf (10 Minuten) am Benutzer; ein neuer ersetzt den alten.
    /// </summary>
    public static async Task<IResult> StartRecoveryLogin2Fa(ClaimsPrincipal principal, AppDbContext db, TwoFactorProtector tfp,
        EmailService email)
    {
        var user = await CurrentUserAsync(principal, db);
        if (user is null) return Results.Unauthorized();
        if (!await email.IsEnabledAsync()) return Results.BadRequest(new ApiError(ErrorMessageService.MailNotConfigured));

        // The upper bound is exclusive, so values run from 0 to 999999. "D6" zero-pads them: 42
        // becomes "000042".
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        // Only the protected form is stored; the plain code exists only in this request and in the
        // mail.
        user.TwoFactorMailCode = tfp.Protect(code);
        user.TwoFactorMailCodeExpiresAt = DateTimeOffset.UtcNow.AddMinutes(MailCodeMinutes);
        // Resetting the counter gives each new code its own five tries; the previous code is
        // overwritten.
        user.TwoFactorMailCodeAttempts = 0;
        // The code is saved before sending, so it is already valid when the mail arrives.
        await db.SaveChangesAsync();
        try
        {
            await email.SendAsync(user.Email, "Dein PassCircle-Bestätigungscode",
                $"Hallo,\n\ndein Bestätigungscode lautet: {code}\n\nEr gilt {MailCodeMinutes} Minuten. "
                + "Hast du keinen Code angefordert, ändere bitte dein Master-Passwort.\n\nPassCircle");
        }
        catch
        {
            // If sending fails, the stored code is removed again, so no code remains that nobody
            // received.
            ClearMailCode(user);
            await db.SaveChangesAsync();
            return Results.BadRequest(new ApiError(ErrorMessageService.MailCodeNotSent));
        }
        return Results.NoContent();
    }

    /// <summary>
    /// Zwei-Faktor-Bestätigung: Code der Authenticator-App, E-Mail-Code (verbraucht) oder Wiederherstellungsschlüssel.
    /// Wird der Wiederherstellungsschlüssel benutzt, erhält das Konto eine Hinweis-Mail.
    /// </summary>
    public static async Task<IResult> PostLogin2Fa(TwoFactorCodeRequest req, ClaimsPrincipal principal, AppDbContext db,
        EmailService email, TwoFactorProtector tfp)
    {
        var user = await CurrentUserAsync(principal, db);
        if (user is null) return Results.Unauthorized();

        // Wie bei der Anmeldung: Zeitfenster ±2 Schritte gegen Uhrabweichungen.
        var ok = user.TwoFactorEnabled && Totp.Verify(tfp.Unprotect(user.TwoFactorSecret), req.Code, 2);
        // The mail code is tried only after the authenticator check fails, so a valid TOTP leaves
        // a pending mail code untouched.
        if (!ok && !string.IsNullOrWhiteSpace(req.Code)) ok = CheckMailCode(user, req.Code, tfp);
        var byRecovery = false;
        // The recovery key is tried last, and only when both a hash and a salt are stored.
        // byRecovery marks that this path succeeded.
        if (!ok && !string.IsNullOrWhiteSpace(req.RecoveryKey) && !string.IsNullOrEmpty(user.RecoveryCodeHash) && user.RecoverySalt is not null)
            ok = byRecovery = CryptoCompat.VerifyPassword(req.RecoveryKey.Trim(), user.RecoverySalt, user.RecoveryCodeHash);
        // Saved even on failure, so a failed mail-code attempt's count, or the clearing of the
        // code, persists.
        await db.SaveChangesAsync();
        // All three paths share one error code, so the response does not reveal which check
        // failed.
        if (!ok) return Results.BadRequest(new ApiError(ErrorMessageService.CodeOrRecoveryInvalid, "2fa_invalid"));

        // The warning goes out only when the recovery key passed the check, never when a TOTP or
        // mail code did.
        if (byRecovery)
            await NotificationMail.TrySendAsync(email, user.Email, "Wiederherstellungsschlüssel verwendet",
                "Hallo,\n\nfür dein PassCircle-Konto wurde die Zwei-Faktor-Bestätigung mit dem Wiederherstellungsschlüssel erbracht "
                + $"(Zeitpunkt: {DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm} UTC).\n\n"
                + "Warst du das nicht? Dann setze bitte einen neuen Wiederherstellungsschlüssel und ändere dein Master-Passwort.\n\nPassCircle");
        return Results.Ok(new OkResult(true));
    }

    /// <summary>Prüft den E-Mail-Code aus <see cref="StartRecoveryLogin2Fa"/> (einmalig, höchstens 5 Versuche).</summary>
    public static async Task<IResult> PostEmail2Fa(TwoFactorCodeRequest req, ClaimsPrincipal principal, AppDbContext db,
        EmailService email, TwoFactorProtector tfp)
    {
        var user = await CurrentUserAsync(principal, db);
        if (user is null) return Results.Unauthorized();
        // Unlike PostLogin2Fa, this route accepts only the mail code, not a TOTP or a recovery
        // key.
        var ok = CheckMailCode(user, req.Code, tfp);
        // Saved also on failure, so the attempt count and any clearing of the code persist.
        await db.SaveChangesAsync();
        return ok ? Results.Ok(new OkResult(true)) : Results.BadRequest(new ApiError(ErrorMessageService.CodeInvalid, "2fa_invalid"));
    }

    /// <summary>Vergleicht den E-Mail-Code: ein Treffer verbraucht ihn, ein Fehlversuch zählt, abgelaufen oder
    /// ausgereizt wird er gelöscht. Speichern übernimmt der Aufrufer.</summary>
    private static bool CheckMailCode(User user, string? code, TwoFactorProtector tfp)
    {
        // A blank entry, or no pending code, returns false without counting an attempt.
        if (string.IsNullOrWhiteSpace(code) || user.TwoFactorMailCode is null) return false;
        // Expired or exhausted codes are cleared and rejected before comparing. An expiry equal to
        // the current time already counts as expired.
        if (user.TwoFactorMailCodeExpiresAt is not { } until || until <= DateTimeOffset.UtcNow
            || user.TwoFactorMailCodeAttempts >= MailCodeMaxAttempts)
        {
            ClearMailCode(user);
            return false;
        }
        // Spaces are stripped from the entry, so "123 456" matches "123456". The fixed-time
        // comparison simply returns false when the lengths differ.
        var expected = Encoding.ASCII.GetBytes(tfp.Unprotect(user.TwoFactorMailCode));
        if (CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(code.Replace(" ", "").Trim())))
        {
            ClearMailCode(user);
            return true;
        }
        // Example: misses one to four raise the counter to 4. The fifth miss makes it 5 and clears
        // the code, so a sixth try fails at the null check without counting.
        if (++user.TwoFactorMailCodeAttempts >= MailCodeMaxAttempts) ClearMailCode(user);
        return false;
    }

    private static void ClearMailCode(User user)
    {
        // All three fields are reset together, so a later code never inherits an old expiry or
        // attempt count.
        user.TwoFactorMailCode = null;
        user.TwoFactorMailCodeExpiresAt = null;
        user.TwoFactorMailCodeAttempts = 0;
    }
}
