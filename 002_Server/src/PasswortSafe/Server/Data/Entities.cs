using System.ComponentModel.DataAnnotations.Schema;
using System.Security.Cryptography;
using System.Text;
using PasswortSafe.Server.Services;

namespace PasswortSafe.Server.Data;

/// <summary>
/// Username must be unique among users; a duplicate fails when saved.
/// </summary>
[Microsoft.EntityFrameworkCore.Index(nameof(Username), IsUnique = true)]
public class User
{
    /// <summary>
    /// The Id is created when the object is constructed, so it is known before SaveChanges and can
    /// be used for dependent rows right away.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Email { get; set; } = "";
    public string? Name { get; set; }
    public int KdfIterations { get; set; }
    /// <summary>Master-Passwort-Hash des Clients, serverseitig per PBKDF2 (ServerPasswordHasher).</summary>
    public string MasterPasswordHashStored { get; set; } = "";
    public string ProtectedSymmetricKey { get; set; } = "";
    public string? PublicKey { get; set; }
    public string? ProtectedPrivateKey { get; set; }
    public string? RecoveryKey { get; set; }
    public bool Enabled { get; set; }
    public bool IsAdmin { get; set; }
    public bool IsApproved { get; set; }
    public bool IsAuditor { get; set; }
    public bool SyncOnly { get; set; }
    public bool TwoFactorEnabled { get; set; }
    /// <summary>Pflicht zur Zwei-Faktor-Anmeldung.</summary>
    public bool TotpRequired { get; set; }
    /// <summary>
    /// Every new User instance draws a fresh secret in its initializer; when EF loads a row, the
    /// stored value then overwrites it.
    /// </summary>
    public string TwoFactorSecret { get; set; } = TotpService.GenerateSecret();
    public string? KnownLoginHashes { get; set; }
    public string? RecoveryCodeHash { get; set; }
    public string? RecoverySalt { get; set; }
    public Guid? InviteToken { get; set; }
    public string? InviteCodeHash { get; set; }
    public DateTimeOffset? InviteExpiresAt { get; set; }
    public string? ProtectedSalt { get; set; }
    public int ProtectedDataSchemaVersion { get; set; }
    public bool AdManaged { get; set; }
    public bool AdAuth { get; set; }
    public string? AdUpn { get; set; }
    public string? AdSamAccountName { get; set; }
    public string? AdEscrowedKey { get; set; }
    public string? AdEscrowedPrivateKey { get; set; }
    /// <summary>
    /// Set in UTC at construction; a loaded row keeps its stored value.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastLoginAt { get; set; }
    /// <summary>Anmeldename für den Schlüsselabruf per Einmal-Code (/api/auth/get-key-from-otp).</summary>
    public string? Username { get; set; }
    /// <summary>Hash des Einmal-Codes (ServerPasswordHasher) für den Schlüsselabruf.</summary>
    public string OtpHash { get; set; } = "";
    /// <summary>Schlüssel, den der Einmal-Code freigibt (ausgeliefert per ServerKeyService geschützt).</summary>
    public byte[] KeyBytes { get; set; } = [];
    public int FailedLoginCount { get; set; }
    public DateTimeOffset? LockedUntil { get; set; }
    /// <summary>E-Mail-Code der Zwei-Faktor-Anmeldung, geschützt per TwoFactorProtector, mit Ablauf und Fehlversuchen.</summary>
    public string? TwoFactorMailCode { get; set; }
    public DateTimeOffset? TwoFactorMailCodeExpiresAt { get; set; }
    public int TwoFactorMailCodeAttempts { get; set; }

    /// <summary>Geschützter Tresor-Schlüssel (älterer Name).</summary>
    [NotMapped] public string ProtectedData => ProtectedSymmetricKey;
    /// <summary>Zugriffsstufe, abgeleitet aus Administrator-/Prüfer-Rolle.</summary>
    [NotMapped] public string MasterAccess => IsAdmin ? "Admin" : IsAuditor ? "Auditor" : "User";
    /// <summary>Anmeldung über die Domäne (AD).</summary>
    [NotMapped] public bool DomainAuth => AdAuth;
}

public class Setting
{
    public string Key { get; set; } = "";
    public string? Value { get; set; }
}

public class Invitation
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Email { get; set; } = "";
    public string? Name { get; set; }
    public bool AdManaged { get; set; }
    public string DepartmentIdsCsv { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>Geheimer Schlüssel der Einladung (/api/invitations/{token}).</summary>
    public string Token { get; set; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
}

/// <summary>Felder eines Eintrags, persönlich (VaultItem) oder in einer Abteilung (DepartmentItem).</summary>
public abstract class ItemBase
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int Type { get; set; }
    public string Name { get; set; } = "";
    public string Data { get; set; } = "";
    public string? FolderId { get; set; }
    public bool Favorite { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// A non-null DeletedAt marks the item as trashed; the admin analytics count items by exactly
    /// this test.
    /// </summary>
    public DateTimeOffset? DeletedAt { get; set; }
    public string? DeleteReason { get; set; }
}

public class VaultItem : ItemBase
{
    public Guid UserId { get; set; }
}

public class Department
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public int KeyVersion { get; set; }
    /// <summary>Ein neuer Abteilungsschlüssel ist angefordert (z. B. nach dem Entzug einer Mitgliedschaft).</summary>
    public bool KeyRotationRequested { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<DepartmentMembership> Memberships { get; set; } = new();
    public List<DepartmentItem> Items { get; set; } = new();

    /// <summary>Verwalter der Abteilung: Mitglied mit Schreibrecht (Mitgliedschaften geladen).</summary>
    public bool IsAdmin(Guid userId) => Memberships.Any(m => m.UserId == userId && m.CanWrite);
}

public class DepartmentMembership
{
    public Guid DepartmentId { get; set; }
    public Guid UserId { get; set; }
    public string EncryptedDepartmentKey { get; set; } = "";
    /// <summary>Schreibrecht bzw. Verwalter der Abteilung.</summary>
    public bool CanWrite { get; set; }
    /// <summary>
    /// Filled by EF only when the department is loaded with the membership; until then it is null
    /// despite the non-nullable type.
    /// </summary>
    public Department Department { get; set; } = null!;
}

public class DepartmentItem : ItemBase
{
    public Guid DepartmentId { get; set; }
    public Guid? DeletedByUserId { get; set; }
}

public class SecureSend
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    public string Data { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? ExpiresAt { get; set; }
}

public class Attachment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// An attachment points to a personal item through VaultItemId or to a department item through
    /// DepartmentItemId; account deletion removes attachments by VaultItemId.
    /// </summary>
    public Guid? VaultItemId { get; set; }
    public Guid? DepartmentItemId { get; set; }
    public string EncryptedName { get; set; } = "";
    public string ContentType { get; set; } = "";
    public long Size { get; set; }
    public byte[] Data { get; set; } = [];
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>Ereignisprotokoll; jeder Eintrag trägt eine Prüfsumme über seinen Inhalt.</summary>
public class EventLog
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>0 = Info, 1 = Hinweis, 2 = Warnung.</summary>
    public int Severity { get; set; }
    public string Type { get; set; } = "";
    public string Description { get; set; } = "";
    public Guid? UserId { get; set; }
    public Guid? EventUserId { get; set; }
    public string Integrity { get; set; } = "";

    /// <summary>
    /// The hash covers the fields joined by '|' in this exact order, with the timestamp in Unix
    /// milliseconds, so sub-millisecond parts do not count. A null UserId or EventUserId becomes an
    /// empty segment. Changing the order, separator or formatting makes every stored entry fail
    /// verification.
    /// </summary>
    public string ComputeIntegrity() => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        $"{Id}|{Timestamp.ToUnixTimeMilliseconds()}|{Severity}|{Type}|{Description}|{UserId}|{EventUserId}")));

    /// <summary>
    /// Ordinal comparison against uppercase hex, as Convert.ToHexString produces it; a value stored
    /// in lowercase would not verify.
    /// </summary>
    public bool VerifyIntegrity() => Integrity == ComputeIntegrity();
}

/// <summary>Zeitplan für den automatischen AD-Abgleich.</summary>
public class AdSyncSchedule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string? MatchAttribute { get; set; }
    public string? Direction { get; set; }
    public bool CreateUsers { get; set; }
    public bool RemoveUsers { get; set; }
    public bool GreylistRemovals { get; set; }
    public bool MergeDuplicateItems { get; set; }
    public bool BackupBeforeRun { get; set; }
    public int IntervalHours { get; set; }
    public int IntervalMinutes { get; set; }
    public string? GroupsCsv { get; set; }
    public string? OusCsv { get; set; }
    public bool OuRecursive { get; set; }
    public DateTimeOffset NextRunAt { get; set; }
    public DateTimeOffset? LastRunAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public string? CreatedBy { get; set; }
}
