using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PasswortSafe.Server.Security;

/// <summary>
/// TLS-Zertifikate des Servers aus dem Datenordner (lokale CA + Server-Zertifikat, siehe
/// <see cref="CertificateProvider"/>). Das PFX-Kennwort liegt in tls.key.
/// </summary>
public class TlsCertService
{
    private ServerCertificates? _certs;

    public (X509Certificate2 Server, X509Certificate2 Ca) GetOrCreate(string? publicHost)
    {
        var keyPath = PathHelper.DataFile("tls.key");
        if (!File.Exists(keyPath))
            File.WriteAllText(keyPath, Convert.ToHexString(CryptoCompat.RandomBytes(32)));
        var hosts = new[] { "localhost", "127.0.0.1", "::1", System.Net.Dns.GetHostName(), publicHost ?? "" };
        _certs = CertificateProvider.LoadOrCreate(PathHelper.DataFile("server.pfx"), File.ReadAllText(keyPath).Trim(), hosts);
        return (_certs.Server, _certs.Ca);
    }

    /// <summary>Aus dem privaten Schlüssel der Server-CA abgeleiteter Schutzschlüssel (32 Byte).</summary>
    public byte[] DataProtectionKey()
    {
        var ca = _certs?.Ca ?? throw new InvalidOperationException("TLS-Zertifikate sind noch nicht geladen.");
        using var rsa = ca.GetRSAPrivateKey()!;
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, rsa.ExportPkcs8PrivateKey(), 32,
            info: "PassCircle.DataProtection.v1"u8.ToArray());
    }
}
