/*
 * Turns a User into a login JWT through TokenService, with the lifetime either given in minutes or
 * taken from the default. Checks an invite code against its expiry and stored hash, and consumes
 * it on success. Writes event-log entries in their own DI scope, tagged with the id of the user
 * making the current request.
 */
using System.Security.Claims;
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Security;

namespace PasswortSafe.Server.Services;

/// <summary>Anmeldetoken für ein Konto (dasselbe JWT wie <see cref="TokenService.CreateToken"/>).</summary>
public class AuthService(TokenService tokens)
{
    /// <summary>
    /// For example, minutes = 60 gives 3600 seconds. Zero or a negative value falls back to
    /// DefaultLifetimeSeconds.
    /// </summary>
    public string IssueToken(User user, int minutes = 0) =>
        tokens.CreateToken(user.Id, user.Email, user.IsAdmin, minutes > 0 ? minutes * 60 : tokens.DefaultLifetimeSeconds);
}

/// <summary>Fehler einer Einladungsprüfung mit dem HTTP-Status der Antwort.</summary>
public record InviteFailure(int StatusCode);

/// <summary>Prüft den Einladungscode eines eingeladenen Kontos.</summary>
public class InvitationService(ServerPasswordHasher hasher)
{
    /// <summary>
    /// Expiry is checked first, so an expired invite gives 410 even when the code is correct. A
    /// missing hash or a mismatch gives 403.
    /// </summary>
    public bool TryValidate(User user, string code, out InviteFailure? failure)
    {
        failure = null;
        if (user.InviteExpiresAt is { } until && until < DateTimeOffset.UtcNow)
            failure = new InviteFailure(StatusCodes.Status410Gone);
        else if (string.IsNullOrEmpty(user.InviteCodeHash) || !hasher.Verify(code, user.InviteCodeHash))
            failure = new InviteFailure(StatusCodes.Status403Forbidden);
        // On success the invite fields are cleared only on the passed entity; the caller must save
        // the changes.
        if (failure != null) return false;
        // Einmal-Code: nach erfolgreicher Annahme verbraucht.
        user.InviteToken = null;
        user.InviteCodeHash = null;
        return true;
    }
}

/// <summary>Schreibt das Ereignisprotokoll (eigener Scope, sofort gespeichert) mit dem angemeldeten Benutzer der Anfrage.</summary>
public class EventLogService(IServiceScopeFactory scopes, IHttpContextAccessor http)
{
    /// <summary>
    /// Notice writes severity 1 and Warning writes severity 2.
    /// </summary>
    public void Notice(string type, string description) => Write(1, type, description);
    public void Warning(string type, string description) => Write(2, type, description);

    private void Write(int severity, string type, string description)
    {
        // A separate scope and DbContext, so the entry is saved apart from the request's own
        // pending changes.
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // No HTTP context, or a missing or non-Guid claim, leaves UserId null.
        var userId = Guid.TryParse(http.HttpContext?.User.FindFirstValue(ClaimTypes.NameIdentifier), out var uid) ? uid : (Guid?)null;
        var log = new EventLog { Severity = severity, Type = type, Description = description, UserId = userId };
        log.Integrity = log.ComputeIntegrity();
        db.EventLogs.Add(log);
        // Saved synchronously, so the entry is stored before the method returns.
        db.SaveChanges();
    }
}
