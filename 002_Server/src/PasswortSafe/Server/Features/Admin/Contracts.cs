/*
 * Declares the request and response records that the admin routes exchange with the client. They
 * fall into four groups: settings and analytics, migration and backup, HTTP access, and Active
 * Directory sync. The parameters of each positional record become the properties a serializer
 * sees, so renaming one changes the contract for clients. The greylist action request is nested in
 * the static Models class, so callers write Models.GreylistActionRequest.
 */
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Services;

namespace PasswortSafe.Shared;

// ---- Verwaltung: Einstellungen / Auswertung ----
public record AdminSettingsDto(bool AllowOpenRegistration, int RememberMaxHours, int TrashRetentionDays, bool UpdateAutoCheck);
/// <summary>
/// ItemsByType is a string-keyed count dictionary, and the other fields are plain counts.
/// TrashRetentionDays also appears in AdminSettingsDto.
/// </summary>
public record AdminAnalyticsDto(int Users, int EnabledUsers, int Admins, int PendingApproval, int TwoFactorUsers, int AdUsers,
    int VaultItems, int TrashedVaultItems, int Departments, int DepartmentItems, int TrashedDepartmentItems, int ActiveSends,
    int TrashRetentionDays, Dictionary<string, int> ItemsByType);
/// <summary>
/// Both key fields default to null, so a reset can send only the hash, the protected symmetric key
/// and the KDF iteration count.
/// </summary>
public record AdminResetPasswordRequest(string MasterPasswordHash, string ProtectedSymmetricKey, int KdfIterations,
    string? ProtectedPrivateKey = null, string? PublicKey = null);

// ---- Migration / Sicherung ----
public record MigrationCapsDto(string Provider, string[] Formats, string[] Contents);
/// <summary>
/// Path may be null, but ResolvedPath may not, so the response always carries a usable path next to
/// the configured value.
/// </summary>
public record BackupSettingsDto(string? Path, string ResolvedPath, int Retention);
/// <summary>
/// Path may be null. Retention is a plain int that this record does not bound.
/// </summary>
public record SaveBackupSettingsRequest(string? Path, int Retention);
/// <summary>
/// Size is a long, so backups larger than 2 GB still fit.
/// </summary>
public record BackupFileDto(string Name, long Size, DateTimeOffset CreatedAt);
/// <summary>
/// A restore names a backup by the same Name that BackupFileDto returns.
/// </summary>
public record RestoreRequest(string Name);

// ---- HTTP-Zugang ----
public record HttpSettingsDto(int Port, bool Disabled);
/// <summary>
/// This request carries only the switch; the port is not changed through it.
/// </summary>
public record HttpDisabledRequest(bool Disabled);

// ---- Active Directory ----
public record AdSyncRunDto(DateTimeOffset At, AdSyncResultDto Result);
/// <summary>
/// LastRun is null until a sync has run.
/// </summary>
public record AdSyncStatusDto(string Provider, bool Running, AdSyncRunDto? LastRun, List<AdSyncLogEntry> Log);
/// <summary>
/// DepartmentId, ItemName, Owner and Reason may be null, while the hit and vault item ids are
/// always set.
/// </summary>
public record GreylistHitDto(Guid Id, Guid VaultItemId, Guid? DepartmentId, string? ItemName, string? Owner,
    GreylistStatus Status, string? Reason, DateTimeOffset CreatedAt);
public record SetAdMatchAttributeRequest(string MatchAttribute);
/// <summary>
/// Both parameters default to null, so a browse request may omit them entirely.
/// </summary>
public record BrowseRequest(string? Dn = null, string[]? OuDns = null);
/// <summary>
/// Children nests the same record, so an OU tree of any depth arrives as one recursive structure.
/// </summary>
public record AdOuNodeDto(string Dn, string Name, List<AdOuNodeDto> Children);
public record VerifyAdAuthRequest(string Username, string Password);
public record AdAuthTestResultDto(bool Ok, string Message);
public record AdGroupLookupRequest(string Name);
public record AdGroupMatchDto(string Dn, string Name, string[] Members);
/// <summary>
/// Found and Message describe the lookup as a whole, and Matches lists each group that matched.
/// </summary>
public record AdGroupLookupResultDto(string Name, bool Found, string Message, List<AdGroupMatchDto> Matches);
public record InspectAdUserRequest(string Identifier);
public record AdInspectAccountDto(Guid Id, string Email, bool Enabled, bool IsApproved, bool IsAdmin, bool AdManaged, bool AdAuth);
/// <summary>
/// DirectoryUser and Account are both nullable, so a result can describe a directory user without
/// an account, or an account without a directory user.
/// </summary>
public record AdInspectResultDto(AdUser? DirectoryUser, bool InSelectedOus, AdInspectAccountDto? Account);

/// <summary>Einstellungen des AD-Abgleichsdienstes (/api/admin/ad-config/service).</summary>
public record ConfigDto(string MatchAttribute, string? Seed, string Direction, string? GroupsCsv, string? OusCsv,
    bool OuRecursive, bool CreateUsers, bool RemoveUsers, bool GreylistRemovals);

/// <summary>
/// CreateScheduleRequest and UpdateScheduleRequest carry the same fields in the same order. The
/// interval is split into separate hour and minute values.
/// </summary>
public record CreateScheduleRequest(string? MatchAttribute, string? Direction, bool CreateUsers, bool RemoveUsers,
    bool GreylistRemovals, bool MergeDuplicateItems, bool BackupBeforeRun, int IntervalHours, int IntervalMinutes,
    string? GroupsCsv, string? OusCsv, bool OuRecursive);
public record UpdateScheduleRequest(string? MatchAttribute, string? Direction, bool CreateUsers, bool RemoveUsers,
    bool GreylistRemovals, bool MergeDuplicateItems, bool BackupBeforeRun, int IntervalHours, int IntervalMinutes,
    string? GroupsCsv, string? OusCsv, bool OuRecursive);

/// <summary>Hält die Anfrage der Greylist-Aktion (Program.AccountRoutes.cs schreibt <c>Models.GreylistActionRequest</c>).</summary>
public static class Models
{
    /// <summary>Action: move, itemdelete, itemnuke, nuke oder dismiss.</summary>
    public record GreylistActionRequest(string Action, Guid? TargetVaultId, string? Reason);
}
