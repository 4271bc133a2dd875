using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace PasswortSafe.Server.Security;

/// <summary>
/// Stellt die JWTs aus, die der Host prüft (Schlüssel Server:JwtKey, Aussteller Server:Issuer),
/// sowie die langlebigen Geräte-Token für die Offline-Anmeldung des Clients.
/// </summary>
public class TokenService
{
    private const int DeviceTokenDays = 30;
    private readonly JsonWebTokenHandler _handler = new();
    private readonly SymmetricSecurityKey _key;
    private readonly string _issuer;

    public TokenService(IConfiguration cfg)
    {
        _issuer = cfg["Server:Issuer"] ?? "passwortsafe";
        _key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(cfg["Server:JwtKey"]
            ?? throw new InvalidOperationException("Server:JwtKey fehlt.")));
    }

    private string DeviceAudience => _issuer + ".device";

    public string CreateToken(Guid userId, string email, bool isAdmin, int lifeSeconds) => Sign(_issuer, lifeSeconds,
        new Claim(ClaimTypes.NameIdentifier, userId.ToString()),
        new Claim(ClaimTypes.Email, email),
        new Claim(ClaimTypes.Role, isAdmin ? Roles.Admin : Roles.User));

    /// <summary>Geräte-Token: nur für /api/auth/device/refresh, gebunden an den Kennwort-Stempel.</summary>
    public string CreateDeviceToken(Guid userId, string stamp) => Sign(DeviceAudience, DeviceTokenDays * 86400,
        new Claim(ClaimTypes.NameIdentifier, userId.ToString()),
        new Claim("stamp", stamp));

    /// <summary>Benutzer-Id und Stempel eines gültigen Geräte-Tokens, sonst null.</summary>
    public (Guid, string)? ReadDeviceToken(string token)
    {
        var result = _handler.ValidateTokenAsync(token, new TokenValidationParameters
        {
            ValidIssuer = _issuer, ValidAudience = DeviceAudience, IssuerSigningKey = _key,
            ClockSkew = TimeSpan.FromMinutes(1)
        }).GetAwaiter().GetResult();
        if (!result.IsValid) return null;
        var id = result.ClaimsIdentity.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        var stamp = result.ClaimsIdentity.FindFirst("stamp")?.Value;
        return Guid.TryParse(id, out var uid) && stamp != null ? (uid, stamp) : null;
    }

    private string Sign(string audience, int lifeSeconds, params Claim[] claims) => _handler.CreateToken(new SecurityTokenDescriptor
    {
        Issuer = _issuer, Audience = audience, Subject = new ClaimsIdentity(claims),
        Expires = DateTime.UtcNow.AddSeconds(lifeSeconds),
        SigningCredentials = new SigningCredentials(_key, SecurityAlgorithms.HmacSha256)
    });
}
