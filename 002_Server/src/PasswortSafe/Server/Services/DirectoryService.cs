using PasswortSafe.Shared;

namespace PasswortSafe.Server.Services;

/// <summary>Verbindungsdaten eines Verzeichnisses (aus den AD-Einstellungen).</summary>
public record AdSettings(string Host, int Port, bool UseSsl, string BaseDn, string AuthMode, string? BindUser, string? BindPassword);

/// <summary>Ein Benutzer aus dem Verzeichnis.</summary>
public record AdUser(string Email, string? Name, string SamAccountName, Guid ObjectGuid, bool Enabled, string? Upn);

/// <summary>Verzeichnis-Backend: LDAP (<see cref="LdapDirectoryService"/>) oder Testmodus (<see cref="FakeDirectoryService"/>).</summary>
public interface IDirectoryService
{
    string Provider { get; }
    Task<AdTestResultDto> TestAsync(AdSettings s, CancellationToken ct = default);
    Task<string?> DiscoverBaseDnAsync(AdSettings s, CancellationToken ct = default);
    Task<bool> ValidateUserAsync(AdSettings s, string userPrincipal, string password, CancellationToken ct = default);
    Task<List<AdOuDto>> ListOusAsync(AdSettings s, CancellationToken ct = default);
    Task<List<AdUser>> ListUsersAsync(AdSettings s, IEnumerable<string> ouDns, CancellationToken ct = default);
}

/// <summary>Hilfen für Distinguished Names (DN).</summary>
public static class DnUtil
{
    private static string[] Parts(string? dn) =>
        (dn ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static bool Is(string part, string attr) => part.StartsWith(attr + "=", StringComparison.OrdinalIgnoreCase);

    /// <summary>"DC=firma,DC=local" → "firma.local".</summary>
    public static string DomainLabel(string? dn) =>
        string.Join('.', Parts(dn).Where(p => Is(p, "DC")).Select(p => p[3..]));

    /// <summary>Nur die DC-Anteile, z. B. "OU=IT,DC=firma,DC=local" → "DC=firma,DC=local"; leer ohne DC.</summary>
    public static string DomainRoot(string? dn) => string.Join(',', Parts(dn).Where(p => Is(p, "DC")));

    /// <summary>Übergeordneter DN (ohne den ersten Bestandteil), null auf oberster Ebene.</summary>
    public static string? Parent(string dn)
    {
        var parts = Parts(dn);
        return parts.Length <= 1 ? null : string.Join(',', parts.Skip(1));
    }

    /// <summary>Anzahl der OU-Bestandteile.</summary>
    public static int OuDepth(string dn) => Parts(dn).Count(p => Is(p, "OU"));

    /// <summary>Wert des ersten Bestandteils, z. B. "CN=Users,DC=x" → "Users".</summary>
    public static string FirstRdnValue(string dn)
    {
        var first = Parts(dn).FirstOrDefault() ?? "";
        var eq = first.IndexOf('=');
        return eq < 0 ? first : first[(eq + 1)..];
    }
}
