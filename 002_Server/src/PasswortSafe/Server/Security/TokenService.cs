/*
 * Issues and checks three kinds of credentials. Login JWTs have the issuer as their audience.
 * Device JWTs last 30 days, use the audience issuer plus ".device" and carry a "stamp" claim.
 * Refresh tokens are random, opaque and last 30 days; the database stores only their SHA-256 hash.
 * Both JWT kinds go through Sign with the same HMAC-SHA256 key from Server:JwtKey. Only the
 * audience separates them, so ReadDeviceToken rejects ordinary login tokens. Refresh tokens follow
 * IssueRefreshAsync, then RedeemRefreshAsync as often as needed, then RevokeRefreshAsync.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using PasswortSafe.Server.Data;

namespace PasswortSafe.Server.Security;

/// <summary>
/// Stellt die JWTs aus, die der Host prüft (Schlüssel Server:JwtKey, Aussteller Server:Issuer),
/// sowie die langlebigen Geräte-Token für die Offline-Anmeldung des Clients und die
/// Refresh-Token der Sitzungs-Erneuerung (/api/auth/refresh).
/// </summary>
public class TokenService
{
    /// <summary>
    /// CreateDeviceToken turns this into 30 × 86400 = 2,592,000 seconds.
    /// </summary>
    private const int DeviceTokenDays = 30;
    private const int RefreshTokenDays = 30;
    private readonly JsonWebTokenHandler _handler = new();
    private readonly SymmetricSecurityKey _key;
    private readonly string _issuer;
    private readonly AppDbContext _db;

    /// <summary>
    /// A missing Server:JwtKey throws here, so resolving this service fails. For the lifetime, "3"
    /// is raised to 5 and gives 300 seconds; a missing or unparsable value gives 20 × 60 = 1200.
    /// </summary>
    public TokenService(IConfiguration cfg, AppDbContext db)
    {
        _db = db;
        _issuer = cfg["Server:Issuer"] ?? "passwortsafe";
        _key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(cfg["Server:JwtKey"]
            ?? throw new InvalidOperationException("Server:JwtKey fehlt.")));
        // Server:TokenLifetimeMinutes, mindestens 5, Standard 20 Minuten.
        DefaultLifetimeSeconds = (int.TryParse(cfg["Server:TokenLifetimeMinutes"], out var tl) ? Math.Max(5, tl) : 20) * 60;
    }

    /// <summary>Standard-Laufzeit der Anmeldetoken in Sekunden.</summary>
    public int DefaultLifetimeSeconds { get; }

    /// <summary>
    /// With the default issuer this is "passwortsafe.device".
    /// </summary>
    private string DeviceAudience => _issuer + ".device";

    /// <summary>
    /// Signs a token with the issuer as audience. The role is Admin or User, taken from isAdmin.
    /// </summary>
    public string CreateToken(Guid userId, string email, bool isAdmin, int lifeSeconds) => Sign(_issuer, lifeSeconds,
        new Claim(ClaimTypes.NameIdentifier, userId.ToString()),
        new Claim(ClaimTypes.Email, email),
        new Claim(ClaimTypes.Role, isAdmin ? Roles.Admin : Roles.User));

    /// <summary>Anmeldetoken mit Name und Rolle (Laufzeit Server:TokenLifetimeMinutes).</summary>
    public string Create(Guid userId, string? fullName, string role)
    {
        // The role string is used exactly as passed in. The name claim is added only when it is
        // not blank.
        var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, userId.ToString()), new(ClaimTypes.Role, role) };
        if (!string.IsNullOrWhiteSpace(fullName)) claims.Add(new Claim(ClaimTypes.Name, fullName));
        return Sign(_issuer, DefaultLifetimeSeconds, [.. claims]);
    }

    /// <summary>Neues Refresh-Token (30 Tage); abgelegt wird nur sein Hash.</summary>
    public async Task<string> IssueRefreshAsync(Guid userId, bool isAdmin)
    {
        // 32 random bytes encode to 43 base64url characters. Only this raw value goes back to the
        // caller.
        var token = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
        _db.RefreshTokens.Add(new RefreshToken
        {
            UserId = userId, TokenHash = HashRefresh(token), Role = isAdmin ? Roles.Admin : Roles.User,
            ExpiresAt = DateTimeOffset.UtcNow.AddDays(RefreshTokenDays)
        });
        // Saved right away, so a later request can redeem the token.
        await _db.SaveChangesAsync();
        return token;
    }

    /// <summary>Löst ein Refresh-Token ein: die Angaben der neuen Sitzung oder eine Fehlermeldung.</summary>
    public async Task<(RefreshGrant? Grant, string? Error)> RedeemRefreshAsync(string token)
    {
        var hash = HashRefresh(token);
        // The row is only read here, so the same token stays redeemable until it expires or
        // RevokeRefreshAsync sets RevokedAt.
        var row = await _db.RefreshTokens.AsNoTracking().FirstOrDefaultAsync(r => r.TokenHash == hash);
        if (row is null || row.RevokedAt is not null || row.ExpiresAt <= DateTimeOffset.UtcNow)
            return (null, "Die Sitzung ist abgelaufen. Bitte erneut anmelden.");
        // Account state is checked again on each redemption. A disabled or unapproved account is
        // refused even while the token itself is valid.
        var user = await _db.Users.FindAsync(row.UserId);
        if (user is null || !user.Enabled || !user.IsApproved)
            return (null, "Dieses Konto ist nicht (mehr) freigegeben.");
        // A missing setting or an unparsable timestamp yields a null LicenseCheckedAt.
        var licenseSeen = (await _db.Settings.FindAsync("License:LastSeenUtc"))?.Value;
        // The role comes from the stored row as it was at issue time, not from the current
        // IsAdmin. Username falls back to Email.
        return (new RefreshGrant(user.Id, row.Role, user.Name, user.ProtectedSymmetricKey, user.Username ?? user.Email,
            user.IsAdmin || user.IsAuditor,
            DateTimeOffset.TryParse(licenseSeen, null, System.Globalization.DateTimeStyles.RoundtripKind, out var seen) ? seen : null), null);
    }

    /// <summary>Widerruft ein Refresh-Token (Abmeldung); unbekannte Token werden ignoriert.</summary>
    public async Task RevokeRefreshAsync(string? token)
    {
        // A null or blank token is ignored, so logging out without a refresh token still succeeds.
        if (string.IsNullOrWhiteSpace(token)) return;
        var hash = HashRefresh(token);
        // This query is tracked, so assigning RevokedAt is written by SaveChangesAsync.
        var row = await _db.RefreshTokens.FirstOrDefaultAsync(r => r.TokenHash == hash);
        // An already revoked row keeps its first revocation time.
        if (row is null || row.RevokedAt is not null) return;
        row.RevokedAt = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Deterministic 64-character uppercase hex, so issuing and lookup produce equal strings for
    /// the same token.
    /// </summary>
    private static string HashRefresh(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>Geräte-Token: nur für /api/auth/device/refresh, gebunden an den Kennwort-Stempel.</summary>
    public string CreateDeviceToken(Guid userId, string stamp) => Sign(DeviceAudience, DeviceTokenDays * 86400,
        new Claim(ClaimTypes.NameIdentifier, userId.ToString()),
        new Claim("stamp", stamp));

    /// <summary>Benutzer-Id und Stempel eines gültigen Geräte-Tokens, sonst null.</summary>
    public (Guid, string)? ReadDeviceToken(string token)
    {
        // Waits synchronously for validation. Issuer, audience, signature and expiry are checked,
        // with one minute of clock skew.
        var result = _handler.ValidateTokenAsync(token, new TokenValidationParameters
        {
            ValidIssuer = _issuer, ValidAudience = DeviceAudience, IssuerSigningKey = _key,
            ClockSkew = TimeSpan.FromMinutes(1)
        }).GetAwaiter().GetResult();
        if (!result.IsValid) return null;
        var id = result.ClaimsIdentity.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        var stamp = result.ClaimsIdentity.FindFirst("stamp")?.Value;
        // Returns a result only when both claims are present and the id parses as a Guid.
        return Guid.TryParse(id, out var uid) && stamp != null ? (uid, stamp) : null;
    }

    /// <summary>
    /// Expiry is counted from the current UTC time plus lifeSeconds.
    /// </summary>
    private string Sign(string audience, int lifeSeconds, params Claim[] claims) => _handler.CreateToken(new SecurityTokenDescriptor
    {
        Issuer = _issuer, Audience = audience, Subject = new ClaimsIdentity(claims),
        Expires = DateTime.UtcNow.AddSeconds(lifeSeconds),
        SigningCredentials = new SigningCredentials(_key, SecurityAlgorithms.HmacSha256)
    });
}

/// <summary>Eingelöstes Refresh-Token: Konto, Rolle bei der Ausstellung und die Angaben der Anmeldeantwort.</summary>
public record RefreshGrant(Guid UserId, string Role, string? FullName, string Key, string Username, bool CanViewEmail,
    DateTimeOffset? LicenseCheckedAt);
