/*
 * Keeps a private root CA and a TLS server certificate signed by it as password-protected PFX
 * files. LoadOrCreate first loads or creates the CA as ca.pfx in the same directory as pfxPath. It
 * reuses the existing server PFX only if its ".san" sidecar lists every requested host and
 * IsUsable accepts it. Otherwise IssueServerCertificate writes a new one and the sidecar is
 * rewritten.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace PasswortSafe.Server.Security;
public static class CertificateProvider
{
    private const int CaValidityYears = 20;
    /// <summary>
    /// IsUsable rejects any loaded certificate whose lifetime exceeds MaxAcceptedValidityDays, so
    /// issuing for 397 days keeps a one-day margin.
    /// </summary>
    private const int ServerValidityDays = 397;
    private const int MaxAcceptedValidityDays = 398;
    /// <summary>
    /// The CA and server certificates are both replaced once they are within 30 days of NotAfter,
    /// so renewal happens before expiry.
    /// </summary>
    private const int RenewBeforeDays = 30;
    private const string CaSubject = "CN=PassCircle Root CA",ServerSubject="CN=PassCircle";
    public static ServerCertificates LoadOrCreate(string pfxPath, string password,IEnumerable<string> hostNames)
    { var hosts=hostNames.Where(h=>!string.IsNullOrWhiteSpace(h)).Select(h=>h.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(h=>h,StringComparer.OrdinalIgnoreCase).ToList();
        var dir=Path.GetDirectoryName(pfxPath); if(!string.IsNullOrEmpty(dir))Directory.CreateDirectory(dir);
        var caPath=Path.Combine(dir??".","ca.pfx"); var sanPath=pfxPath+".san";
        // The CA is resolved first because both the reuse check (issuer comparison) and new
        // issuance need it.
        var ca=LoadOrCreateCa(caPath,password);
        X509Certificate2? server=null;
        if(File.Exists(pfxPath))
        { var included=File.Exists(sanPath)?new HashSet<string>(File.ReadAllLines(sanPath),StringComparer.OrdinalIgnoreCase):new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Reuse requires every requested host to appear in the sidecar; a missing sidecar
            // yields an empty set, forcing reissue unless no hosts were given. Load errors are
            // swallowed and fall through to reissue.
            if(hosts.All(included.Contains)) { try { var c=new X509Certificate2(pfxPath,password,X509KeyStorageFlags.Exportable|X509KeyStorageFlags.PersistKeySet);  if(IsUsable(c,ca)) return new ServerCertificates(c,ca); c.Dispose();} catch {} }
        }
        // A failed sidecar write is ignored; the next start then finds no sidecar and reissues.
        server=IssueServerCertificate(ca,hosts,pfxPath,password); try{File.WriteAllLines(sanPath,hosts);}catch{}
        return new ServerCertificates(server,ca);
    }
    /// <summary>
    /// Example: with RenewBeforeDays 30, a certificate expiring in 100 days is usable, one expiring
    /// in 20 days is not.
    /// </summary>
    static bool IsUsable(X509Certificate2 cert,X509Certificate2 ca)
    { var now=DateTime.Now; if(now<cert.NotBefore)return false; if(now>=cert.NotAfter.AddDays(-RenewBeforeDays))return false;
        if((cert.NotAfter-cert.NotBefore).TotalDays>MaxAcceptedValidityDays)return false;
        if(!string.Equals(cert.Issuer,ca.Subject,StringComparison.OrdinalIgnoreCase))return false; return true;
    }
    static X509Certificate2 LoadOrCreateCa(string caPath,string password)
    {   if(File.Exists(caPath)) {try{var c=new X509Certificate2(caPath,password,X509KeyStorageFlags.Exportable|X509KeyStorageFlags.PersistKeySet);
            // A stored CA is kept only if it has its private key and is outside the renewal
            // window; otherwise a new CA is generated.
            var now=DateTime.Now;if(c.HasPrivateKey&&now>=c.NotBefore&&now<c.NotAfter.AddDays(-RenewBeforeDays))return c;c.Dispose();}catch{}}
        using var rsa=RSA.Create(4096);
        var req=new CertificateRequest(CaSubject,rsa,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);
        // CA flag with path length 0: this CA may sign end-entity certificates but no intermediate
        // CAs.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true,true,0,true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign|X509KeyUsageFlags.CrlSign,true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey,false));
        var notBefore=DateTimeOffset.UtcNow.AddDays(-1);
        using var ca=req.CreateSelfSigned(notBefore,notBefore.AddYears(CaValidityYears));
        var pfx=ca.Export(X509ContentType.Pfx,password); File.WriteAllBytes(caPath,pfx);
        // Reloading from the exported bytes gives a certificate with an exportable, persisted
        // private key that outlives the disposed instance.
        return new X509Certificate2(pfx,password,X509KeyStorageFlags.Exportable|X509KeyStorageFlags.PersistKeySet);
    }
    static X509Certificate2 IssueServerCertificate(X509Certificate2 ca,List<string> names,string pfxPath,string password)
    {   using var rsa=RSA.Create(2048);
        var req=new CertificateRequest(ServerSubject,rsa,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false,false,0,false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature|X509KeyUsageFlags.KeyEncipherment,false));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection{new Oid("1.3.6.1.5.5.7.3.1")},false));
        // Entries that parse as IP addresses become IP SANs, all others DNS SANs.
        var san=new SubjectAlternativeNameBuilder(); foreach(var n in names){if(IPAddress.TryParse(n,out var ip))san.AddIpAddress(ip);else san.AddDnsName(n);}
        req.CertificateExtensions.Add(san.Build(false));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey,false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca,true,false));
        // The validity window is kept inside the CA's. For example, if the CA expires in 100 days,
        // the server certificate gets about 100 days instead of 397.
        var notBefore=DateTimeOffset.UtcNow.AddDays(-1); if(notBefore<(DateTimeOffset)ca.NotBefore)notBefore=new DateTimeOffset(ca.NotBefore.ToUniversalTime(),TimeSpan.Zero);
        var notAfter=notBefore.AddDays(ServerValidityDays);
        var caNotAfter=new DateTimeOffset(ca.NotAfter.ToUniversalTime(),TimeSpan.Zero);
        if(notAfter>caNotAfter)notAfter=caNotAfter;
        // Clearing the top bit keeps the 16-byte serial a positive DER integer.
        var serial=RandomNumberGenerator.GetBytes(16); serial[0]&=0x7F;
        using var crt=req.Create(ca,notBefore,notAfter,serial);
        using var withKey=crt.CopyWithPrivateKey(rsa);
        var pfx=withKey.Export(X509ContentType.Pfx,password); File.WriteAllBytes(pfxPath,pfx);
        return new X509Certificate2(pfx,password,X509KeyStorageFlags.Exportable|X509KeyStorageFlags.PersistKeySet);
    }
}
