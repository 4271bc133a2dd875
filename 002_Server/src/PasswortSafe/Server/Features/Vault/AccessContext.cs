using System.Security.Claims;
using PasswortSafe.Server.Security;
using PasswortSafe.Server.Services;

namespace PasswortSafe.Server.Features;

/// <summary>
/// Aufrufer aus dem Token: Benutzer-Id (ClaimTypes.NameIdentifier, wie principal.UserId()) und
/// Administrator-Rolle. Ohne gültiges Token ist UserId leer.
/// </summary>
public sealed record AccessContext(Guid UserId, bool IsAdmin)
{
    public bool IsAuthenticated => UserId != Guid.Empty;

    public static AccessContext From(ClaimsPrincipal principal) =>
        Guid.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var id)
            ? new AccessContext(id, principal.HasClaim(ClaimTypes.Role, Roles.Admin))
            : new AccessContext(Guid.Empty, false);
}

/// <summary>Benachrichtigungen per Mail: ein Fehler beim Versand lässt die Anfrage nicht scheitern.</summary>
internal static class NotificationMail
{
    public static async Task TrySendAsync(EmailService email, string to, string subject, string body)
    {
        try
        {
            if (await email.IsEnabledAsync())
                await email.SendAsync(to, subject, body);
        }
        catch { }
    }
}
