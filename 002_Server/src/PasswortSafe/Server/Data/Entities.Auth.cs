using Microsoft.EntityFrameworkCore;

namespace PasswortSafe.Server.Data;

/// <summary>
/// Refresh-Token einer Anmeldung: gespeichert wird nur der SHA-256-Hash des Tokens,
/// dazu die Rolle bei der Ausstellung, Ablauf und Widerruf.
/// </summary>
[Index(nameof(TokenHash), IsUnique = true)]
public class RefreshToken
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    public string TokenHash { get; set; } = "";
    /// <summary>Rolle beim Ausstellen (Admin/User); die Erneuerung prüft sie gegen den aktuellen Stand.</summary>
    public string Role { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
}

public partial class AppDbContext
{
    public DbSet<RefreshToken> RefreshTokens => Set<RefreshToken>();
}
