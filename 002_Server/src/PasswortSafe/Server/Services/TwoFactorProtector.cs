using Microsoft.AspNetCore.DataProtection;

namespace PasswortSafe.Server.Services;

/// <summary>
/// Schützt den TOTP-Secret in der DB (Data Protection API, abgeleitet vom Host-Schlüssel).
/// </summary>
public class TwoFactorProtector
{
    private readonly IDataProtector _p;
    public TwoFactorProtector(IDataProtectionProvider dp) => _p = dp.CreateProtector("PassCircle.TwoFactor.v1");

    public string Protect(string secret) => _p.Protect(secret);

    public string Unprotect(string stored)
    {
        // Null or empty input is returned unchanged rather than passed to Unprotect.
        if (string.IsNullOrEmpty(stored)) return stored;
        // A value that cannot be unprotected is returned as stored, so older plaintext secrets
        // keep working until they are protected.
        try { return _p.Unprotect(stored); }
        catch { return stored; } // Altwert im Klartext
    }

    /// <summary>
    /// True only when Unprotect succeeds; a plaintext or foreign value yields false.
    /// </summary>
    public bool IsProtected(string stored)
    {
        if (string.IsNullOrEmpty(stored)) return false;
        try { _p.Unprotect(stored); return true; }
        catch { return false; }
    }
}
