using System.Security.Cryptography.X509Certificates;

namespace PasswortSafe.Server.Security;

/// <summary>Server-Zertifikat + CA, einmal beim Start geladen.</summary>
public sealed record ServerCertificates(X509Certificate2 Server, X509Certificate2 Ca);
