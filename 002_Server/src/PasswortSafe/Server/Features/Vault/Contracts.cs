namespace PasswortSafe.Shared;

// ---- Tresor-Einträge (persönlich und Abteilung) ----
/// <summary>Eintrag anlegen/ändern; der Client sendet {type, name, data, folderId, favorite}.</summary>
public record SaveVaultItemRequest(VaultItemType Type, string Name, string Data, string? FolderId, bool Favorite,
    DateTimeOffset UpdatedAt = default);
public record VaultItemDto(Guid Id, VaultItemType Type, string Name, string Data, string? FolderId, bool Favorite,
    DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt);
public record DepartmentItemResult(Guid Id, DateTimeOffset UpdatedAt);
/// <summary>Zielordner (null = oberste Ebene).</summary>
public record MoveVaultItemRequest(string? FolderId);
public record TrashRequest(Guid[] Ids);
public record IdsRequest(Guid[] Ids);

// ---- Abteilungen / Mitglieder / Einladungen ----
public record CreateDepartmentRequest(string Name);
public record RenameDepartmentRequest(string Name);
public record AddMemberRequest(Guid UserId, string? EncryptedDepartmentKey = null, bool CanWrite = false);
public record FinalizeMemberKeyRequest(string EncryptedDepartmentKey);
public record SetMemberRoleRequest(bool CanWrite);
public record ManagedDepartmentDto(Guid Id, string Name, int MemberCount, int ItemCount, int KeyVersion,
    bool KeyRotationRequested);
/// <summary>Mitgliedschaft, die noch auf ihren Abteilungsschlüssel wartet.</summary>
public record PendingMemberDto(Guid DepartmentId, string DepartmentName, Guid UserId, string Email, string? Name,
    string? PublicKey);
public record CreateInvitationRequest(string Email, string? Name = null, bool AdManaged = false, Guid[]? DepartmentIds = null);
public record InvitationDto(Guid Id, string Email, string? Name, bool AdManaged, Guid[] DepartmentIds,
    DateTimeOffset CreatedAt, string Token);

// ---- Sicherer Versand ----
/// <summary>Vom Client verschlüsselte Nutzlast; ohne Angabe gilt die eingestellte Standard-Gültigkeit.</summary>
public record CreateSecureSendRequest(string Data, int? ExpiresInHours = null);
public record SecureSendDto(Guid Id, DateTimeOffset CreatedAt, DateTimeOffset? ExpiresAt);
/// <summary>Empfänger und der vom Client gebildete Link (mit Schlüssel im Fragment).</summary>
public record SecureSendEmailRequest(string Email, string Link);

// ---- Postfach / Auswertung ----
public record ReplyRequest(string Text);
public record UserAnalyticsDto(int Items, int Trashed, int Sends, int Departments);
