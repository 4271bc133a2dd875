/*
 * Reads users and OUs from Active Directory over LDAP and checks logins by binding with the user's
 * credentials. Each public method runs synchronous LDAP calls inside Task.Run, opens its own bound
 * connection through Open, and disposes it when done. The listing methods stream entries through
 * PagedSearch and read attributes through FirstString and FirstBytes. Users found in several OUs
 * are merged by objectGUID. TestAsync and ValidateUserAsync turn every exception into a result;
 * base-DN discovery and the listing methods let exceptions surface through the returned task.
 */
using System.DirectoryServices.Protocols;
using System.Net;
using System.Runtime.Versioning;
using PasswortSafe.Shared;

namespace PasswortSafe.Server.Services;

/// <summary>
/// Produktives Backend: natives LDAP per System.DirectoryServices.Protocols.
/// Verbindung: Host/Port/SSL, Bindung wie in den Einstellungen gewählt
/// (Gerät bzw. Dienstkonto mit Benutzer+Passwort).
/// Benutzer werden aus den gewählten OUs eingelesen (mail Pflicht, PagedSearch +
/// objectGUID-dedupliziert), deaktivierte Konten (UAC-Bit 2) gesperrt geführt.
/// </summary>
[SupportedOSPlatform("windows")]
public class LdapDirectoryService : IDirectoryService
{
    /// <summary>
    /// Written only in ValidateUserAsync and TestAsync.
    /// </summary>
    private readonly ILogger<LdapDirectoryService> _log;

    public LdapDirectoryService(ILogger<LdapDirectoryService> log) => _log = log;

    public string Provider => "ldap";

    /// <summary>
    /// Passes no user, so Open binds with the service account when configured, or else without an
    /// explicit credential.
    /// </summary>
    private static LdapConnection Connect(AdSettings s)
        => Open(s, user: null, pw: null);

    /// <summary>
    /// Öffnet und bindet eine LDAP-Verbindung (Negotiate). Mit [user]/[pw]
    /// als Benutzeranmeldung, sonst als Gerät bzw. mit dem Dienstkonto aus
    /// den Einstellungen.
    /// </summary>
    private static LdapConnection Open(AdSettings s, string? user, string? pw)
    {
        // A port of zero or less selects the LDAP default: 636 with SSL, 389 without. For example,
        // Port=0 and UseSsl=true connect to 636.
        var identifier = new LdapDirectoryIdentifier(s.Host, s.Port <= 0 ? (s.UseSsl ? 636 : 389) : s.Port);
        var conn = new LdapConnection(identifier) { AuthType = AuthType.Negotiate };
        // Forces LDAP protocol version 3.
        conn.SessionOptions.ProtocolVersion = 3;
        if (s.UseSsl)
        {
            conn.SessionOptions.SecureSocketLayer = true;
        }
        else
        {
            // Ohne SSL: Signatur und Verschlüsselung der Sitzung anfordern.
            conn.SessionOptions.Signing = true;
            conn.SessionOptions.Sealing = true;
        }
        // An explicit user always takes precedence over the service account. The service account
        // is used only when AuthMode equals "service" exactly (case-sensitive) and BindUser is not
        // blank; otherwise Credential stays unset.
        if (user is not null)
        {
            conn.Credential = new NetworkCredential(user, pw);
        }
        else if (s.AuthMode == "service" && !string.IsNullOrWhiteSpace(s.BindUser))
        {
            conn.Credential = new NetworkCredential(s.BindUser, s.BindPassword);
        }
        // Caps each request on this connection at 20 seconds.
        conn.Timeout = TimeSpan.FromSeconds(20);
        // Bind throws on failure; ValidateUserAsync relies on this to reject bad credentials. The
        // caller owns the returned connection and must dispose it.
        conn.Bind();
        return conn;
    }

    /// <summary>
    /// Meldet [userPrincipal] (UPN/down-level/sAMAccountName) mit [password]
    /// beim AD an. Erfolg = der Server akzeptiert den Bind; das Passwort wird
    /// weder gespeichert noch protokolliert.
    /// </summary>
    public Task<bool> ValidateUserAsync(AdSettings s, string userPrincipal, string password, CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            // Blank input is rejected before any network call is made.
            if (string.IsNullOrWhiteSpace(userPrincipal) || string.IsNullOrWhiteSpace(password))
            {
                return false;
            }
            try
            {
                // Disposing the connection right after a successful bind is enough; the connection
                // is not used for anything else.
                using var conn = Open(s, userPrincipal, password);
                return true;
            }
            catch (Exception ex)
            {
                // Only the principal and the exception are logged. Any failure, including an
                // unreachable server, reports false, so callers cannot tell a wrong password from
                // a network error.
                _log.LogInformation(ex, "AD-Anmeldung fehlgeschlagen für {User}", userPrincipal);
                return false;
            }
        }, ct);
    }

    public Task<AdTestResultDto> TestAsync(AdSettings s, CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            try
            {
                using var conn = Connect(s);
                // Searches below the configured BaseDn with a size limit of 5, so the reported
                // count is at most five.
                var req = new SearchRequest(s.BaseDn, "(&(objectCategory=person)(objectClass=user))", SearchScope.Subtree, "sAMAccountName") { SizeLimit = 5 };
                var resp = (SearchResponse)conn.SendRequest(req);
                return new AdTestResultDto(true, null, resp.Entries.Count);
            }
            // Mehr als fünf Treffer: das Größenlimit greift, die Verbindung funktioniert trotzdem.
            catch (DirectoryOperationException ex) when (ex.Response is SearchResponse { ResultCode: ResultCode.SizeLimitExceeded } partial)
            {
                return new AdTestResultDto(true, null, partial.Entries.Count);
            }
            catch (Exception ex)
            {
                // Diagnose-Log mit der vollständigen Ausnahme; der Client
                // sieht nur die vereinfachte Readable()-Zeile.
                _log.LogWarning(ex, "AD-Verbindungstest fehlgeschlagen");
                // The client receives the mapped message from Readable; the failure count is
                // always 0.
                return new AdTestResultDto(false, Readable(ex), 0);
            }
        }, ct);
    }

    public Task<string?> DiscoverBaseDnAsync(AdSettings s, CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            using var conn = Connect(s);
            // An empty base with base scope reads the server's root entry, which holds
            // defaultNamingContext.
            var req = new SearchRequest("", "(objectClass=*)", SearchScope.Base, "defaultNamingContext");
            var resp = (SearchResponse)conn.SendRequest(req);
            var entry = resp.Entries.Count > 0 ? resp.Entries[0] : null;
            // nc stays null when the root entry or the attribute is missing.
            var nc = entry is null ? null : FirstString(entry, "defaultNamingContext");
            // Domänen-Root aus dem Naming Context ableiten; gelingt das nicht,
            // den Naming Context selbst verwenden.
            var root = DnUtil.DomainRoot(nc);
            return string.IsNullOrEmpty(root) ? nc : root;
        }, ct);
    }

    public Task<List<AdOuDto>> ListOusAsync(AdSettings s, CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            using var conn = Connect(s);
            // OUs UND Container (z. B. CN=Users — Standard-Speicherort neuer
            // AD-Konten!) liefern. Filter: objectClass=organizationalUnit ODER
            // container mit cn=Users (nur da, sonst auch System/Builtin/etc.).
            var filter = "(|(objectClass=organizationalUnit)(&(objectClass=container)(cn=Users)))";
            var list = new List<AdOuDto>();
            // Entries are read lazily page by page while the connection is still open inside this
            // using block.
            foreach (var e in PagedSearch(conn, s.BaseDn, filter, SearchScope.Subtree, new[] { "distinguishedName", "ou", "cn", "name" }, ct))
            {
                // Prefers the distinguishedName attribute and falls back to the DN on the entry
                // itself.
                var dn = FirstString(e, "distinguishedName") ?? e.DistinguishedName;
                // The base DN is skipped here because it is prepended separately below.
                if (string.IsNullOrEmpty(dn) || dn.Equals(s.BaseDn, StringComparison.OrdinalIgnoreCase)) continue;
                // An entry whose DN has no OU component (OuDepth 0), such as CN=Users, is labelled
                // as a container.
                var isContainer = DnUtil.OuDepth(dn) == 0;
                // The name falls back from ou to cn to name, then to the first RDN value of the
                // DN.
                var name = FirstString(e, "ou") ?? FirstString(e, "cn") ?? FirstString(e, "name") ?? DnUtil.FirstRdnValue(dn);
                if (isContainer) name += " (Container)";
                list.Add(new AdOuDto(dn, name, DnUtil.Parent(dn), DnUtil.OuDepth(dn)));
            }
            list.Sort((a, b) => string.Compare(a.Dn, b.Dn, StringComparison.OrdinalIgnoreCase));
            // Basis ganz oben einfügen (Ebene 0, ohne Eltern-DN).
            var withBase = new List<AdOuDto>
            {
                new(s.BaseDn, DnUtil.DomainLabel(s.BaseDn) + " (ganze Domäne)", null, 0),
            };
            withBase.AddRange(list);
            return withBase;
        }, ct);
    }

    public Task<List<AdUser>> ListUsersAsync(AdSettings s, IEnumerable<string> ouDns, CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            using var conn = Connect(s);
            // Keyed by objectGUID. If a parent OU and its child are both selected, the subtree
            // searches return the child's users twice, and only the first copy is kept.
            var byGuid = new Dictionary<Guid, AdUser>();
            var attrs = new[] { "mail", "displayName", "cn", "sAMAccountName", "userAccountControl", "objectGUID", "userPrincipalName" };
            foreach (var ou in ouDns.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Unter-OUs mit durchsuchen.
                foreach (var e in PagedSearch(conn, ou, "(&(objectCategory=person)(objectClass=user)(mail=*))", SearchScope.Subtree, attrs, ct))
                {
                    var guid = FirstBytes(e, "objectGUID");
                    // Entries without a 16-byte GUID cannot be keyed and are dropped.
                    if (guid is null || guid.Length != 16) continue;
                    var g = new Guid(guid);
                    if (byGuid.ContainsKey(g)) continue;
                    var mail = FirstString(e, "mail");
                    // The filter already requires mail; this also drops values that are only
                    // whitespace.
                    if (string.IsNullOrWhiteSpace(mail)) continue;
                    // If parsing fails, uac stays 0 and the account counts as enabled. For
                    // example, 512 is enabled, and 514 (512 plus 2) is disabled.
                    int.TryParse(FirstString(e, "userAccountControl"), out var uac);
                    var enabled = (uac & 2) == 0; // bit 2 = ACCOUNTDISABLE
                    // The mail is trimmed and lower-cased; the display name may end up null, while
                    // a missing sAMAccountName becomes an empty string.
                    byGuid[g] = new AdUser(
                        mail.Trim().ToLowerInvariant(),
                        FirstString(e, "displayName") ?? FirstString(e, "cn"),
                        FirstString(e, "sAMAccountName") ?? "",
                        g,
                        enabled,
                        FirstString(e, "userPrincipalName"));
                }
            }
            return byGuid.Values.OrderBy(u => u.Email, StringComparer.OrdinalIgnoreCase).ToList();
        }, ct);
    }

    private static IEnumerable<SearchResultEntry> PagedSearch(LdapConnection conn, string baseDn, string filter, SearchScope scope, string[] attrs, CancellationToken ct)
    {
        var req = new SearchRequest(baseDn, filter, scope, attrs);
        // Requests pages of 500 entries. The same request and control objects are reused, with
        // only the cookie changing between pages.
        var page = new PageResultRequestControl(500);
        req.Controls.Add(page);
        while (true)
        {
            // Cancellation is checked before each page request, not between entries.
            ct.ThrowIfCancellationRequested();
            var resp = (SearchResponse)conn.SendRequest(req);
            foreach (SearchResultEntry e in resp.Entries) yield return e;
            var cookie = resp.Controls.OfType<PageResultResponseControl>().FirstOrDefault()?.Cookie;
            // A missing or empty cookie means the server has no more pages.
            if (cookie is null || cookie.Length == 0) break;
            page.Cookie = cookie;
        }
    }

    private static string? FirstString(SearchResultEntry e, string attr)
    {
        // Returns null when the attribute is absent or has no values; otherwise returns the first
        // value as a string.
        if (!e.Attributes.Contains(attr) || e.Attributes[attr].Count == 0) return null;
        return e.Attributes[attr][0]?.ToString();
    }

    private static byte[]? FirstBytes(SearchResultEntry e, string attr)
    {
        // Returns null under the same conditions as FirstString. The byte form is needed for
        // objectGUID, which is binary.
        if (!e.Attributes.Contains(attr) || e.Attributes[attr].Count == 0) return null;
        // GetValues(byte[]) liefert auch Werte, die der Indexer als Zeichenkette zurückgäbe.
        return e.Attributes[attr].GetValues(typeof(byte[]))[0] as byte[];
    }

    private static string Readable(Exception ex)
    {
        // Maps LDAP error codes 81 (server unreachable) and 49 (login rejected) to actionable
        // text. Other LDAP errors keep the server's message behind a prefix, and non-LDAP errors
        // pass their message through unchanged.
        return ex switch
        {
            LdapException le when le.ErrorCode == 81 => "Server nicht erreichbar (Host/Port prüfen).",
            LdapException le when le.ErrorCode == 49 => "Anmeldung am AD fehlgeschlagen (Benutzer/Passwort prüfen).",
            LdapException le => $"LDAP-Fehler: {le.Message}",
            _ => ex.Message,
        };
    }
}
