using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Security;

internal partial class Program
{
    /// <summary>Privat-Version: nur das zuerst eingerichtete Konto darf den Server nutzen.</summary>
    internal static async Task<bool> IsBeyondPrivateLimitAsync(AppDbContext db, Guid userId)
    {
        if (!Edition.IsPrivate) return false;
        var first = await db.Users.OrderBy(u => u.CreatedAt).Select(u => (Guid?)u.Id).FirstOrDefaultAsync();
        return first != null && first != userId;
    }

    /// <summary>Stempel der Geräte-Token: ändert sich mit dem gespeicherten Master-Passwort-Hash.</summary>
    internal static string DeviceTokenStamp(string storedHash) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(storedHash)))[..16];

    /// <summary>Plattform der Update-Anfrage: win (Standard), mac, linux oder android.</summary>
    internal static string NormalizePlatform(string? platform) => (platform ?? "").Trim().ToLowerInvariant() switch
    {
        "mac" or "macos" or "osx" => "mac",
        "linux" => "linux",
        "android" => "android",
        _ => "win"
    };

    /// <summary>Gehört die Paketdatei zur Plattform (Name oder Dateiendung)?</summary>
    internal static bool MatchesPlatform(string fileName, string platform)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        return fileName.Contains(platform, StringComparison.OrdinalIgnoreCase) || platform switch
        {
            "win" => ext is ".exe" or ".msi",
            "mac" => ext is ".dmg" or ".pkg",
            "linux" => ext is ".appimage" or ".deb",
            "android" => ext is ".apk",
            _ => false
        };
    }

    /// <summary>Werte des Hosts (Program.cs), einmal beim Start übergeben.</summary>
    private sealed partial class EndpointHandlers
    {
        private readonly int tokenLifetime;   // Sekunden
        private readonly string appVersion;
        private readonly string connectionString;
        private readonly string provider;
        private readonly string? publicHost;
        private readonly int httpsPort;
        private readonly Func<AppDbContext, bool, Task<string?>> checkUserLimit;

        public EndpointHandlers(int tokenLifetimeSeconds, string appVersion, string connectionString, string provider,
            string? publicHost, int httpsPort, Func<AppDbContext, bool, Task<string?>> checkUserLimit)
        {
            tokenLifetime = tokenLifetimeSeconds;
            this.appVersion = appVersion;
            this.connectionString = connectionString;
            this.provider = provider;
            this.publicHost = publicHost;
            this.httpsPort = httpsPort;
            this.checkUserLimit = checkUserLimit;
        }

        /// <summary>Konten-Limit der Lizenz (LicenseHardLimit im Host).</summary>
        private Task<string?> CheckUserLimitAsync(AppDbContext db, bool forAdmin) => checkUserLimit(db, forAdmin);
    }
}
