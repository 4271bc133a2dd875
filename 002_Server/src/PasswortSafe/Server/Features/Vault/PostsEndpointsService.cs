/*
 * Handles the signed-in user's post box, audit notes and personal figures. PostBoxService.New only
 * stages a Post in the context. ReplyAsync calls it once per recipient, saves all posts together
 * and then sends notification mails. Every endpoint scopes its query to the caller's id from
 * AccessContext. List endpoints filter by that id in the database and do time filtering and
 * sorting in memory.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Services;
using PasswortSafe.Shared;

namespace PasswortSafe.Server.Features;

/// <summary>Postfach: Nachrichten zu einem Tresor-Eintrag (Post.UserId ist der Besitzer des Eintrags).</summary>
public static class PostBoxService
{
    /// <summary>Legt eine Nachricht an; gespeichert wird sie mit dem nächsten SaveChanges des Aufrufers.</summary>
    public static async Task<Post> New(AppDbContext db, Guid id, Guid userId, Guid itemId, string? folderId,
        Guid receiverUserId, string text, string title)
    {
        // UserId stays the item's owner on every post in a thread; ReceiverUserId decides who sees
        // the post.
        var post = new Post
        {
            Id = id,
            UserId = userId,
            ItemId = itemId,
            FolderId = folderId,
            ReceiverUserId = receiverUserId,
            Text = text,
            Title = title,
        };
        // AddAsync only tracks the post; nothing is written until the caller calls SaveChanges.
        await db.Posts.AddAsync(post);
        return post;
    }
}

/// <summary>Postfach, Prüfvermerke und eigene Kennzahlen des angemeldeten Benutzers.</summary>
public static class PostsEndpointsService
{
    // Empfangene Nachrichten, neueste zuerst.
    public static async Task<IResult> GetPostsAsync(ClaimsPrincipal principal, AppDbContext db)
    {
        var access = AccessContext.From(principal);
        if (!access.IsAuthenticated) return Results.Unauthorized();
        // Filtered by receiver in the database, then sorted newest first in memory.
        var posts = await db.Posts.Where(p => p.ReceiverUserId == access.UserId).ToListAsync();
        return Results.Ok(posts.OrderByDescending(p => p.CreatedAt).ToList());
    }

    /// <summary>
    /// Antwort auf eine empfangene Nachricht, als neue Nachricht zum selben Eintrag: an den Besitzer
    /// des Eintrags, oder – antwortet der Besitzer selbst (z. B. auf einen Hinweis der Verwaltung) – an
    /// die Administratoren. Die Empfänger werden per Mail benachrichtigt.
    /// </summary>
    public static async Task<IResult> ReplyAsync(Guid id, ReplyRequest req, ClaimsPrincipal principal, AppDbContext db, EmailService email)
    {
        var access = AccessContext.From(principal);
        if (!access.IsAuthenticated) return Results.Unauthorized();
        if (string.IsNullOrWhiteSpace(req.Text)) return Results.BadRequest(new ApiError("Die Antwort ist leer."));

        // Only posts received by the caller can be answered; any other id gives 404.
        var post = await db.Posts.FirstOrDefaultAsync(p => p.Id == id && p.ReceiverUserId == access.UserId);
        if (post == null) return Results.NotFound(new ApiError("Nachricht nicht gefunden."));

        // If the caller is not the item's owner, the reply goes to the owner. If the owner is
        // replying, it goes to every enabled admin except the caller.
        var recipients = post.UserId != access.UserId
            ? await db.Users.Where(u => u.Id == post.UserId).ToListAsync()
            : await db.Users.Where(u => u.IsAdmin && u.Enabled && u.Id != access.UserId).ToListAsync();
        // For example, the owner replies and the only enabled admin is the owner: the list is
        // empty and the result is 400.
        if (recipients.Count == 0) return Results.BadRequest(new ApiError("Kein Empfänger für die Antwort."));

        // Adds the reply prefix only once, so replying to a reply keeps a single prefix. The check
        // is ordinal and case-sensitive.
        var title = post.Title.StartsWith("Re: ", StringComparison.Ordinal) ? post.Title : "Re: " + post.Title;
        // Each recipient gets a separate post with a new id. All of them are written by the one
        // SaveChanges that follows.
        foreach (var r in recipients)
            await PostBoxService.New(db, Guid.NewGuid(), post.UserId, post.ItemId, post.FolderId, r.Id, req.Text.Trim(), title);
        await db.SaveChangesAsync();

        // Mails go out only after the posts are saved; a failed mail is ignored by TrySendAsync.
        foreach (var r in recipients)
            await NotificationMail.TrySendAsync(email, r.Email, "Neue Nachricht in VeltaRen",
                $"Hallo,\n\ndu hast eine neue Nachricht in VeltaRen: „{title}“.\nBitte melde dich an, um sie zu lesen.\n\nVeltaRen");
        return Results.NoContent();
    }

    // Prüfvermerke an den Aufrufer, solange sie gelten (AtFrom bis AtTo), neueste zuerst.
    public static async Task<IResult> GetAuditsAsync(ClaimsPrincipal principal, AppDbContext db)
    {
        var access = AccessContext.From(principal);
        if (!access.IsAuthenticated) return Results.Unauthorized();
        var now = DateTimeOffset.UtcNow;
        var audits = await db.UserAudits.Where(a => a.ReceiverId == access.UserId).ToListAsync();
        // Both bounds are inclusive. An audit note shows from AtFrom through AtTo and is sorted by
        // start time, newest first.
        return Results.Ok(audits.Where(a => a.AtFrom <= now && now <= a.AtTo).OrderByDescending(a => a.AtFrom).ToList());
    }

    // Eigene Kennzahlen: aktive Einträge, Papierkorb, gültige Sendungen, Abteilungen.
    public static async Task<IResult> GetAnalyticsAsync(ClaimsPrincipal principal, AppDbContext db)
    {
        var access = AccessContext.From(principal);
        if (!access.IsAuthenticated) return Results.Unauthorized();
        var uid = access.UserId;
        var now = DateTimeOffset.UtcNow;

        var items = await db.VaultItems.CountAsync(i => i.UserId == uid && i.DeletedAt == null);
        var trashed = await db.VaultItems.CountAsync(i => i.UserId == uid && i.DeletedAt != null);
        // Expiry is checked in memory. A send with no expiry counts as valid, and one expiring
        // exactly now still counts.
        var sends = (await db.SecureSends.Where(s => s.UserId == uid).Select(s => s.ExpiresAt).ToListAsync())
            .Count(e => e == null || e >= now);
        // Counts every membership of the caller, including pending ones that have no key yet.
        var departments = await db.DepartmentMemberships.CountAsync(m => m.UserId == uid);
        return Results.Ok(new UserAnalyticsDto(items, trashed, sends, departments));
    }

    public static async Task<IResult> DeletePostAsync(Guid id, ClaimsPrincipal principal, AppDbContext db)
    {
        var access = AccessContext.From(principal);
        if (!access.IsAuthenticated) return Results.Unauthorized();
        // A post can only be deleted by its receiver; other ids give 404.
        var post = await db.Posts.FirstOrDefaultAsync(p => p.Id == id && p.ReceiverUserId == access.UserId);
        if (post == null) return Results.NotFound(new ApiError("Nachricht nicht gefunden."));
        db.Posts.Remove(post);
        await db.SaveChangesAsync();
        return Results.NoContent();
    }
}
