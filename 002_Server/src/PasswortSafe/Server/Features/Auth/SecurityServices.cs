using Microsoft.AspNetCore.DataProtection;

namespace PasswortSafe.Server.Security;

/// <summary>Schützt Schlüssel für die Auslieferung mit dem Data-Protection-Schlüssel des Hosts.</summary>
public class ServerKeyService(IDataProtectionProvider dp)
{
    private readonly IDataProtector _p = dp.CreateProtector("PassCircle.ServerKey.v1");

    public string Protect(byte[] key) => Convert.ToBase64String(_p.Protect(key));
}

/// <summary>Passkey-Anmeldung: registriert, bietet noch keine Vorgänge an.</summary>
public class PasskeyService;

/// <summary>Krypto-Hilfen der Anmeldung: registriert, bietet noch keine Vorgänge an.</summary>
public class AuthCryptoService;
