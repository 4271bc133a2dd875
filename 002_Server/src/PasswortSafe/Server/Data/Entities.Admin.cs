using Microsoft.EntityFrameworkCore;

namespace PasswortSafe.Server.Data;

/// <summary>Bearbeitungsstand eines Greylist-Treffers.</summary>
public enum GreylistStatus
{
    Open = 0,
    Escalated = 1,
    Resolved = 2,
}

/// <summary>
/// Greylist: ein Eintrag (persönlich oder einer Abteilung), den ein Administrator prüfen soll –
/// verschieben, löschen oder verwerfen (/api/admin/greylist/{id}/action).
/// </summary>
public class GreylistedHit
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>Gesetzt bei Abteilungseinträgen (DepartmentItems), sonst persönlicher Eintrag (VaultItems).</summary>
    public Guid? DepartmentId { get; set; }
    public Guid VaultItemId { get; set; }
    /// <summary>Besitzer des persönlichen Eintrags bzw. auslösendes Konto.</summary>
    public Guid? UserId { get; set; }
    public string? Reason { get; set; }
    public GreylistStatus Status { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>Protokoll der über die Verwaltung ausgeführten AD-Abgleiche.</summary>
public class AdSyncLogEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow;
    public Guid? StartedBy { get; set; }
    public int Invited { get; set; }
    public int Updated { get; set; }
    public int Disabled { get; set; }
    public int Skipped { get; set; }
    public string? Error { get; set; }
}

public partial class AppDbContext
{
    public DbSet<GreylistedHit> GreylistedHits => Set<GreylistedHit>();
    public DbSet<AdSyncLogEntry> AdSyncLogs => Set<AdSyncLogEntry>();
}
