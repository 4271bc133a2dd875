using System.Text.Json.Serialization;

namespace PasswortSafe.Shared;

// ---- Allgemein ----
public record ApiError(string Message, string? Code = null);
/// <summary>
/// The value is wrapped so that the JSON body is an object with one Value property instead of a
/// bare value.
/// </summary>
public record ValueResponse<T>(T Value);

/// <summary>
/// Vault rows store the type as a number that is cast to this enum, so the numeric values must not
/// change.
/// </summary>
public enum VaultItemType { Login = 1, Note = 2, Card = 3, Identity = 4, Folder = 5 }

// ---- Anmeldung / Registrierung ----
public record PreloginRequest(string Email);
/// <summary>
/// This returns the iteration count the client needs before it can derive the login hash.
/// </summary>
public record PreloginResponse(int KdfIterations);
public record RegisterRequest(string Email, string MasterPasswordHash, string ProtectedSymmetricKey, int KdfIterations,
    string? Name = null, string? PublicKey = null, string? ProtectedPrivateKey = null, string? RecoveryKey = null);
public record RegisterResponse(bool Approved, string Message);
/// <summary>
/// RememberHours is optional; null means the client did not ask for a longer session.
/// </summary>
public record LoginRequest(string Email, string MasterPasswordHash, string? TwoFactorCode = null, int? RememberHours = null);
public record AdLoginRequest(string? Email, string? Password, int? RememberHours = null);
public record AdLoginResponse(string Token, int ExpiresInSeconds, bool IsAdmin, string? Name, string Email,
    string SymKey, string? PrivateKey, string? PublicKey);
public record DeviceRefreshRequest(string? DeviceToken);
public record DeviceRefreshResponse(string Token, int ExpiresInSeconds, bool IsAdmin, string? Name, string Email);
public record SecureRecoveryRequest(string Email, string? RecoveryCode, string? AuthHash);
public record InviteRequest(string? InviteCode);

/// <summary>Antwort der Anmeldung; das JSON hat die Form, die der Client liest
/// (token, expiresInSeconds, kdfIterations, …).</summary>
public record LoginResponse(string? Token, string TokenType, int ExpiresInSeconds, int KdfIterations,
    string? ProtectedSymmetricKey, string? ProtectedPrivateKey, string? PublicKey, bool IsAdmin,
    string? RecoveryPublicKey, bool HasRecoveryKey, string? Name, string? DeviceToken = null)
{
    /// <summary>Form der Wiederherstellungs- und Einladungs-Anmeldung.</summary>
    public LoginResponse(Guid userId, string email, string? token, bool totpSetupRequired, bool totpVerified, bool totpRequired,
        string? challengeToken = null, string? protectedSalt = null, string? protectedData = null, bool isAdmin = false,
        int idleMinutes = 0, string? dataProtectionKey = null, DateTimeOffset? idleDeadline = null, bool isAuditor = false,
        bool syncOnly = false, int kdfIterations = 0, int schemaVersion = 0)
        : this(token, "Bearer", token is null ? 0 : SecondsLeft(token), kdfIterations, protectedData, null, null, isAdmin, null, false, null)
    {
        // Besides the primary values, only UserId, Email and DataProtectionKey are set.
        // protectedData goes out as ProtectedSymmetricKey, and a null token gives an
        // ExpiresInSeconds of 0.
        UserId = userId; Email = email; DataProtectionKey = dataProtectionKey;
    }

    /// <summary>Form der Erneuerung per Refresh-Token (/api/auth/refresh): Laufzeit, Rolle und Name stehen im neuen Token.</summary>
    public LoginResponse(string token, string? protectedSymmetricKey, string? username, bool canViewEmail, Guid userId,
        DateTimeOffset? licenseCheckedAt)
        : this(token, "Bearer", SecondsLeft(token), 0, protectedSymmetricKey, null, null,
            TokenClaim(token, System.Security.Claims.ClaimTypes.Role) == PasswortSafe.Server.Security.Roles.Admin, null, false,
            TokenClaim(token, System.Security.Claims.ClaimTypes.Name))
    {
        // IsAdmin and Name are read back from the new token's claims, so they always match what
        // was signed. KdfIterations is 0 in this form.
        UserId = userId; Username = username; CanViewEmail = canViewEmail; LicenseCheckedAt = licenseCheckedAt;
    }

    /// <summary>
    /// These members appear in the JSON only when they are set. The positional members always
    /// appear.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Guid? UserId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Email { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? DataProtectionKey { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Username { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? CanViewEmail { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DateTimeOffset? LicenseCheckedAt { get; init; }
    /// <summary>Refresh-Token für /api/auth/refresh (von der Anmeldung ausgestellt).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? RefreshToken { get; init; }

    /// <summary>
    /// The expiry is read without validation and clamped at 0. A token expiring in 20 minutes gives
    /// 1200; an expired one gives 0.
    /// </summary>
    private static int SecondsLeft(string token) =>
        (int)Math.Max(0, (new Microsoft.IdentityModel.JsonWebTokens.JsonWebToken(token).ValidTo - DateTime.UtcNow).TotalSeconds);

    /// <summary>
    /// This returns the first claim of the given type, or null when the token has none.
    /// </summary>
    private static string? TokenClaim(string token, string type) =>
        new Microsoft.IdentityModel.JsonWebTokens.JsonWebToken(token).Claims.FirstOrDefault(c => c.Type == type)?.Value;
}

// ---- Zwei-Faktor ----
public record TotpSetupResponse(string ProvisioningUri);
public record TotpEnableRequest(string Code);
/// <summary>
/// All fields are optional here.
/// </summary>
public record TotpDisableRequest(string? CurrentAuthHash = null, string? AdminAuthHash = null, string? Code = null);
public record TotpRecoverRequest(string Email, string AuthHash, string? RecoveryCode = null);

// ---- Branding / Lizenz / Updates ----
public record BrandingDto(string FooterText, string? PrivacyUrl, string? HomepageUrl, string Version,
    string? AccentColor, string? LogoDataUri, string? CustomerName);
public record LicenseStatusDto(string Edition, bool IsTrialBuild, int DaysRemaining, bool Expired, string? Licensee,
    int MaxUsers, DateTimeOffset? ValidUntil);
public record RegistrationStatusDto(bool AllowOpenRegistration, int RememberMaxHours, bool AdLoginEnabled);
public record ClientUpdateDto(bool Available, string? Version, string? FileName, long Size, string? Notes);
public record ChangelogItem(string Version, string Notes);
public record ServerUpdateStatusDto(string CurrentVersion, string? LatestVersion, bool UpdateAvailable, bool Security,
    string? DownloadUrl, DateTimeOffset? CheckedAt, string? Error, ChangelogItem[] Changelog);
public record SystemInfoDto(string Provider, string DataSource, string DataDir, string Version);

// ---- Verwaltung ----
public record AdminStatsDto(int Users, int Admins, int Items, string Provider, string Version);
public record AdminUserDto(Guid Id, string Email, string? Name, bool Enabled, bool IsAdmin, int ItemCount,
    DateTimeOffset CreatedAt, bool TwoFactorEnabled, bool IsApproved, bool AdAuth);
public record SetUserFlagRequest(bool Value);
public record AdminCreateUserMembership(Guid DepartmentId, string EncryptedDepartmentKey, bool CanWrite);
public record AdminCreateUserRequest(string Email, string MasterPasswordHash, string ProtectedSymmetricKey, int KdfIterations,
    string? Name = null, string? PublicKey = null, string? ProtectedPrivateKey = null, string? RecoveryKey = null,
    List<AdminCreateUserMembership>? Memberships = null);
public record AdCredentialResponse(string Protected);
public record SmtpCredentialResponse(string Protected);
public record EventLogDto(Guid Id, DateTimeOffset Timestamp, int Severity, string Type, string Description, Guid? EventUserId);

// ---- Abteilungen / Papierkorb ----
public record DepartmentDto(Guid Id, string Name, int MemberCount, int ItemCount);
public record DepartmentMemberDto(Guid UserId, string Email, string? Name, bool HasPublicKey, bool IsMember, bool CanWrite);
public record TrashItemDto(Guid Id, VaultItemType Type, string Name, string? FolderId, string DeleteReason,
    DateTimeOffset DeletedAt, DateTimeOffset PurgeAt, string? DeletedBy);

// ---- Active Directory ----
public record AdConfigDto(bool Enabled, string? Host, int Port, bool UseSsl, string? BaseDn, string AuthMode,
    string? BindUser, bool HasBindPassword, string[] SelectedOuDns, string AuthUsers);
/// <summary>
/// Preview is an init property outside the positional list. Existing constructor calls stay valid,
/// and it defaults to false when it is missing from the body.
/// </summary>
public record SaveAdConfigRequest(bool Enabled, string? Host, int Port, bool UseSsl, string? BaseDn, string? AuthMode,
    string? BindUser, string? NewPassword, string[]? SelectedOuDns, string? AuthUsers)
{
    /// <summary>Beim Abgleich (/api/admin/ad-sync/run): nur Vorschau der gewählten OUs, nichts anwenden.</summary>
    public bool Preview { get; init; }
}
public record AdTestResultDto(bool Ok, string? Error, int UserCount, string? BaseDn = null);
public record AdOuDto(string Dn, string Name, string? ParentDn, int Depth);
public record AdUserPreviewDto(string Email, string? Name, string SamAccountName, bool Enabled, string Action, bool IsNew);
/// <summary>
/// The counts and the detail list describe one sync run. A filled Error marks a failed run.
/// </summary>
public record AdSyncResultDto(int Invited, int Updated, int Disabled, int Skipped, string? Error, List<AdUserPreviewDto> Details);

// ---- Abteilungs-Freigaben / Anhänge ----
public record MyDepartmentDto(Guid DepartmentId, string Name, string EncryptedDepartmentKey, bool CanWrite);
public record DepartmentKeyEntry(Guid UserId, string EncryptedDepartmentKey);
public record DepartmentKeyUpdateRequest(List<DepartmentKeyEntry> Entries);
public record AttachmentDto(Guid Id, string EncryptedName, string ContentType, long Size, DateTimeOffset CreatedAt);
