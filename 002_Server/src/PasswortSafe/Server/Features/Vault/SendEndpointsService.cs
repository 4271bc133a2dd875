/*
 * Handles the caller's secure sends: it stores a client-encrypted payload with an expiry, lists
 * the sends that are still valid without their payload, deletes them and mails a client-built link
 * to one. Every query is limited to sends owned by the caller, and an expired send is treated as
 * missing. The last endpoint lists the departments the caller manages, reusing
 * DepartmentEndpointsService.ToManagedDtos.
 */
using System.Net.Mail;
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Services;
using PasswortSafe.Shared;

namespace PasswortSafe.Server.Features;

/// <summary>
/// Sicherer Versand: der Client verschlüsselt das Geheimnis, der Server speichert die Nutzlast bis zum
/// Ablauf (SecureSendCleanup entfernt abgelaufene Einträge).
/// </summary>
public static class SendEndpointsService
{
    /// <summary>
    /// The longest allowed lifetime: 720 hours, which is 30 days.
    /// </summary>
    private const int MaxExpiryHours = 720;

    public static async Task<IResult> CreateSendAsync(CreateSecureSendRequest req, ClaimsPrincipal principal, AppDbContext db, SettingsService settings)
    {
        var access = AccessContext.From(principal);
        if (!access.IsAuthenticated) return Results.Unauthorized();
        if (string.IsNullOrWhiteSpace(req.Data)) return Results.BadRequest(new ApiError("Keine Daten angegeben."));

        // A value in the request wins over the configured default. The default goes through the
        // same range check, so an out-of-range setting also gives 400.
        var hours = req.ExpiresInHours ?? await settings.GetDefaultSendExpiryHoursAsync();
        // For example, 0 or 721 hours gives 400, while 1 and 720 are accepted.
        if (hours < 1 || hours > MaxExpiryHours)
            return Results.BadRequest(new ApiError($"Die Gültigkeit muss zwischen 1 und {MaxExpiryHours} Stunden liegen."));

        var send = new SecureSend { UserId = access.UserId, Data = req.Data };
        // Expiry is counted from the CreatedAt of the new object; for 24 hours it is exactly one
        // day later.
        send.ExpiresAt = send.CreatedAt.AddHours(hours);
        db.SecureSends.Add(send);
        await db.SaveChangesAsync();
        return Results.Ok(ToDto(send));
    }

    // Eigene, noch gültige Sendungen (ohne Nutzlast), neueste zuerst.
    public static async Task<IResult> GetAllSendsAsync(ClaimsPrincipal principal, AppDbContext db)
    {
        var access = AccessContext.From(principal);
        if (!access.IsAuthenticated) return Results.Unauthorized();

        var now = DateTimeOffset.UtcNow;
        var sends = await db.SecureSends.Where(s => s.UserId == access.UserId).ToListAsync();
        // Sends with no expiry are always listed. Only id and timestamps go out through ToDto.
        return Results.Ok(sends.Where(s => s.ExpiresAt == null || s.ExpiresAt >= now)
            .OrderByDescending(s => s.CreatedAt).Select(ToDto).ToList());
    }

    public static async Task<IResult> DeleteSend(Guid id, ClaimsPrincipal principal, AppDbContext db)
    {
        var access = AccessContext.From(principal);
        if (!access.IsAuthenticated) return Results.Unauthorized();

        // The owner condition is part of the query, so another user's send id gives 404, the same
        // as an unknown id.
        var send = await db.SecureSends.FirstOrDefaultAsync(s => s.Id == id && s.UserId == access.UserId);
        if (send == null) return Results.NotFound(new ApiError("Sendung nicht gefunden."));
        db.SecureSends.Remove(send);
        await db.SaveChangesAsync();
        return Results.NoContent();
    }

    /// <summary>
    /// Schickt den Link einer eigenen, gültigen Sendung (Id aus der Route /api/sends/{id}/email) an
    /// einen Empfänger. Den Link bildet der Client (der Schlüssel steht im Fragment); er muss die
    /// Id der Sendung enthalten. Hier ist die Mail der Zweck der Anfrage: ein Fehler beim Versand
    /// wird gemeldet.
    /// </summary>
    public static async Task<IResult> SecureSendEmail(SecureSendEmailRequest req, ClaimsPrincipal principal, AppDbContext db, EmailService email, HttpContext ctx)
    {
        var access = AccessContext.From(principal);
        if (!access.IsAuthenticated) return Results.Unauthorized();
        // The send id comes from the route, not the body. A value that is not a Guid answers 404.
        if (!Guid.TryParse(ctx.GetRouteValue("id")?.ToString(), out var id))
            return Results.NotFound(new ApiError("Sendung nicht gefunden."));

        var send = await db.SecureSends.FirstOrDefaultAsync(s => s.Id == id && s.UserId == access.UserId);
        // An expired send answers 404 like a missing one. A null ExpiresAt makes the comparison
        // false, so such a send passes.
        if (send == null || send.ExpiresAt < DateTimeOffset.UtcNow)
            return Results.NotFound(new ApiError("Sendung nicht gefunden."));
        // Null or invalid addresses give 400; the parsed address is used as the recipient.
        if (!MailAddress.TryCreate(req.Email?.Trim(), out var to))
            return Results.BadRequest(new ApiError("Ungültige E-Mail-Adresse."));
        // The link must be absolute, use http or https, and contain the send id in any letter
        // case; a link to a different send fails this check.
        if (!Uri.TryCreate(req.Link, UriKind.Absolute, out var link) || (link.Scheme != Uri.UriSchemeHttps && link.Scheme != Uri.UriSchemeHttp)
            || !req.Link.Contains(id.ToString(), StringComparison.OrdinalIgnoreCase))
            return Results.BadRequest(new ApiError("Ungültiger Link."));
        // Unlike the other mails, this request exists to send mail, so disabled mail is reported
        // as 400 instead of being skipped.
        if (!await email.IsEnabledAsync())
            return Results.BadRequest(new ApiError("Der E-Mail-Versand ist nicht eingerichtet."));

        var sender = await db.Users.FindAsync(access.UserId);
        // The sender is shown by name, or by email address when no name is set, or by a generic
        // word when the user row is gone.
        var from = sender == null ? "Jemand" : string.IsNullOrWhiteSpace(sender.Name) ? sender.Email : sender.Name;
        try
        {
            // The expiry date is added to the text only when the send has one.
            await email.SendAsync(to.Address, "Ein Geheimnis für dich (VeltaRen)",
                $"Hallo,\n\n{from} hat dir über VeltaRen ein Geheimnis geschickt. Öffne es über diesen Link"
                + (send.ExpiresAt is { } exp ? $" (gültig bis {exp:yyyy-MM-dd HH:mm} UTC)" : "") + ":\n\n"
                + req.Link + "\n\nVeltaRen");
        }
        catch (Exception ex)
        {
            // A mail failure gives 502 with the exception message appended to the error text.
            return Results.Json(new ApiError("Die E-Mail konnte nicht gesendet werden: " + ex.Message), statusCode: 502);
        }
        return Results.NoContent();
    }

    // Abteilungen, die der Aufrufer verwaltet (Schreibrecht); Administratoren sehen alle.
    public static async Task<IResult> GetManagedDepartmentsAsync(ClaimsPrincipal principal, AppDbContext db)
    {
        var access = AccessContext.From(principal);
        if (!access.IsAuthenticated) return Results.Unauthorized();

        // Admins get every department; other callers get those where they hold a membership with
        // CanWrite set.
        var departments = access.IsAdmin
            ? db.Departments
            : db.Departments.Where(d => d.Memberships.Any(m => m.UserId == access.UserId && m.CanWrite));
        return Results.Ok(await DepartmentEndpointsService.ToManagedDtos(departments).ToListAsync());
    }

    /// <summary>
    /// The DTO leaves out Data, so the payload is never returned by these endpoints.
    /// </summary>
    private static SecureSendDto ToDto(SecureSend s) => new(s.Id, s.CreatedAt, s.ExpiresAt);
}
