using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace PasswortSafe.Server.Data;

/// <summary>Nachricht im Postfach eines Benutzers, optional zu einem Tresor-Eintrag.</summary>
public class Post
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>Absender der Nachricht.</summary>
    public Guid UserId { get; set; }
    public Guid ReceiverUserId { get; set; }
    public Guid ItemId { get; set; }
    public string? FolderId { get; set; }
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>Prüfvermerk für einen Benutzer (z. B. ein vom Administrator entfernter Eintrag), sichtbar von AtFrom bis AtTo.</summary>
public class UserAudit
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset AtFrom { get; set; }
    public DateTimeOffset AtTo { get; set; }
    public Guid ReceiverId { get; set; }
    public Guid SenderId { get; set; }
    public string Summary { get; set; } = "";
    /// <summary>Stand des Eintrags (verschlüsselte Daten wie gespeichert).</summary>
    public KeyBoxItem KeyboxItem { get; set; } = null!;
    public Guid VaultItemId { get; set; }
}

/// <summary>Kopie eines Tresor-Eintrags, in der Zeile des Prüfvermerks abgelegt.</summary>
[ComplexType]
public record KeyBoxItem(int Type, string Name, string Data, string? FolderId, bool Favorite,
    DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt);

/// <summary>Protokoll der Verwaltungsaktionen (Aktion, Benutzer, Zeitpunkt).</summary>
public class AuditLog
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    public string Action { get; set; } = "";
    public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow;
}

public static class VaultItemExtensions
{
    public static KeyBoxItem ToKeyBoxItem(this VaultItem i) =>
        new(i.Type, i.Name, i.Data, i.FolderId, i.Favorite, i.CreatedAt, i.UpdatedAt);
}

public partial class AppDbContext
{
    public DbSet<Post> Posts => Set<Post>();
    public DbSet<UserAudit> UserAudits => Set<UserAudit>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
}
