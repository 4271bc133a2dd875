namespace PasswortSafe.Shared;

// ---- Schlüsselabruf per Einmal-Code ----
public record GetKeyFromOtpRequest(string Username, string OtpCode);
public record GetKeyFromOtpResponse(string Key);

// ---- Einrichtung / Lizenz ----
public record SetupStatus(bool IsComplete, bool HasAdmin, bool HasMail);
public record ActivateLicenseRequest(string LicenseKey, string? ActivationCode = null, string? SetupToken = null);

/// <summary>Mail-Einstellungen ohne Kennwort (nur, ob eines hinterlegt ist).</summary>
public record MailSettingsDto(string? Server, int Port, string? User, bool HasPassword, bool Ssl, string? SenderMail, string? SenderName);
/// <summary>Password null = unverändert, "" = löschen.</summary>
public record SaveMailSettingsRequest(string? Server, int? Port, string? User, string? Password, bool Ssl,
    string? SenderMail, string? SenderName);
public record TestEmailRequest(string To);
public record OkResult(bool Ok);
public record ErrorResult(string? Error);

// ---- Konto / Sitzung ----
public record RefreshRequest(string? RefreshToken);
public record SetKeysRequest(string PublicKey, string ProtectedPrivateKey);
public record SetNameRequest(string? Name);
/// <summary>Neuer Master-Passwort-Hash samt neu verschlüsseltem Tresor-Schlüssel (und ggf. privatem Schlüssel).</summary>
public record ChangePasswordRequest(string CurrentMasterPasswordHash, string NewMasterPasswordHash, string NewProtectedSymmetricKey,
    string? NewProtectedPrivateKey = null, int? KdfIterations = null);
public record SetRecoveryKeyRequest(string MasterPasswordHash, string RecoveryKey);
/// <summary>HasRecoveryCode: Wiederherstellungsschlüssel gesetzt; HasRecoveryKey: hinterlegter Schlüssel für die Wiederherstellung.</summary>
public record RecoveryStatusDto(bool HasRecoveryCode, bool HasRecoveryKey);
/// <summary>Code (Authenticator-App oder E-Mail) oder Wiederherstellungsschlüssel.</summary>
public record TwoFactorCodeRequest(string? Code, string? RecoveryKey = null);

/// <summary>Persönliche Einstellungen eines Kontos (Name → Wert).</summary>
public record UserSettings(Dictionary<string, string>? Values);

// ---- Branding ----
public record SaveBrandingRequest(string? FooterText, string? PrivacyUrl, string? HomepageUrl, string? AccentColor, string? CustomerName);
