/*
 * Holds the German user-facing messages that the account, setup and branding routes wrap in
 * ApiError. Several texts restate limits enforced elsewhere, and the text and the check must be
 * changed together.
 */
namespace PasswortSafe.Server.Features.Auth;

/// <summary>Meldungen der Konto-Routen.</summary>
public static class ErrorMessageService
{
    public const string RefreshRequired = "Das Refresh-Token fehlt.";
    public const string AdAccount = "Dieses Konto meldet sich über Active Directory an; das Kennwort wird dort geändert.";
    public const string WrongMasterPassword = "Das Master-Passwort ist falsch.";
    public const string ChangePasswordIncomplete = "Neuer Master-Passwort-Hash und neu verschlüsselter Tresor-Schlüssel sind erforderlich.";
    public const string KeysRequired = "Öffentlicher und geschützter privater Schlüssel sind erforderlich.";
    public const string KeysAlreadySet = "Für dieses Konto ist bereits ein Schlüsselpaar hinterlegt.";
    /// <summary>
    /// The 100 stated here matches the check in UpdateNameAsync.
    /// </summary>
    public const string NameTooLong = "Der Name darf höchstens 100 Zeichen lang sein.";
    /// <summary>
    /// The 16 stated here matches the minimum in SetRecoveryKeyAsync, counted after trimming.
    /// </summary>
    public const string RecoveryKeyTooShort = "Der Wiederherstellungsschlüssel muss mindestens 16 Zeichen lang sein.";
    public const string MailNotConfigured = "Es ist kein Mailversand eingerichtet.";
    public const string MailCodeNotSent = "Die E-Mail mit dem Code konnte nicht gesendet werden.";
    public const string CodeInvalid = "Code ungültig oder abgelaufen.";
    public const string CodeOrRecoveryInvalid = "Code oder Wiederherstellungsschlüssel ungültig.";
    public const string SettingsTooLarge = "Zu viele oder zu lange Einstellungen.";
    /// <summary>
    /// Restates the rules that SetBrandingAsync checks: text lengths, http/https links and the
    /// accent-color pattern.
    /// </summary>
    public const string BrandingInvalid = "Ungültige Branding-Angaben (Texte zu lang, Links nur mit http/https, Farbe als #RGB oder #RRGGBB).";
    /// <summary>
    /// The 512 KB matches MaxLogoBytes, and the four formats match what ImageType detects.
    /// </summary>
    public const string ImageInvalid = "Bitte ein PNG-, JPEG-, GIF- oder WebP-Bild bis 512 KB hochladen.";
}
