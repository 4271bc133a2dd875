/*
 * Serves directory data from fixed in-memory arrays instead of a real LDAP server, implementing
 * the same IDirectoryService contract as the LDAP backend. The OU array and the user array are
 * static and read-only. A separate map from mail address to OU decides which users an OU query
 * returns. Logins succeed only with the shared test password, matched against a user's UPN or
 * sAMAccountName. The connection test and base-DN discovery check only that a host is configured.
 */
using PasswortSafe.Shared;

namespace PasswortSafe.Server.Services;

/// <summary>
/// Simulations-Backend für den **Testmodus** (keine Domäne vorhanden): liefert
/// eine interne Demo-OU-/Nutzerliste statt LDAP. Alle Demo-Nutzer melden sich
/// mit <see cref="TestPassword"/> an. Die OUs liegen unter DC=firma,DC=local.
/// </summary>
public class FakeDirectoryService : IDirectoryService
{
    /// <summary>
    /// ValidateUserAsync compares this with an ordinal, case-sensitive inequality, so the password
    /// must match exactly.
    /// </summary>
    public const string TestPassword = "AdPass!2026";
    private const string Base = "DC=firma,DC=local";

    /// <summary>
    /// Parent DN and depth are not stored here; ListOusAsync derives them from each DN through
    /// DnUtil. The second entry is nested under the first.
    /// </summary>
    private static readonly (string Dn, string Name)[] Ous =
    {
        ("OU=Abteilung A,DC=firma,DC=local", "Abteilung A"),
        ("OU=Vertrieb,OU=Abteilung A,DC=firma,DC=local", "Vertrieb"),
        ("OU=Abteilung B,DC=firma,DC=local", "Abteilung B"),
        ("OU=IT,DC=firma,DC=local", "IT"),
    };

    /// <summary>
    /// Arguments follow the same order the LDAP backend uses: mail, display name, sAMAccountName,
    /// objectGUID, enabled flag, UPN. The last entry has a null UPN, so it can log in only through
    /// the sAMAccountName paths.
    /// </summary>
    private static readonly AdUser[] Users =
    {
        new("anna.admin@firma.local", "Anna Admin", "aadmin", Guid.Parse("11111111-1111-1111-1111-111111111111"), true, "anna.admin@firma.local"),
        new("bernd.berg@firma.local", "Bernd Berg", "bberg", Guid.Parse("22222222-2222-2222-2222-222222222222"), true, "bernd.berg@firma.local"),
        new("clara.chef@firma.local", "Clara Chef", "cchef", Guid.Parse("33333333-3333-3333-3333-333333333333"), true, "clara.chef@firma.local"),
        new("dora.dev@firma.local", "Dora Dev", "ddev", Guid.Parse("44444444-4444-4444-4444-444444444444"), true, "dora.dev@firma.local"),
        new("egon.extern@firma.local", "Egon Extern", "eextern", Guid.Parse("55555555-5555-5555-5555-555555555555"), false, "egon.extern@firma.local"),
        // Testnutzer ohne UPN (userPrincipalName leer).
        new("timo@demo.example", "Timo NoUPN", "tnoupn", Guid.Parse("66666666-6666-6666-6666-666666666666"), true, null),
    };

    // E-Mail (mail) → OU, in der der Nutzer liegt (für die OU-Filterung).
    private static readonly Dictionary<string, string> UserOu = new()
    {
        ["anna.admin@firma.local"] = "OU=IT,DC=firma,DC=local",
        ["dora.dev@firma.local"] = "OU=IT,DC=firma,DC=local",
        ["bernd.berg@firma.local"] = "OU=Vertrieb,OU=Abteilung A,DC=firma,DC=local",
        ["clara.chef@firma.local"] = "OU=Abteilung B,DC=firma,DC=local",
        ["egon.extern@firma.local"] = "OU=Abteilung B,DC=firma,DC=local",
        ["timo@demo.example"] = "OU=IT,DC=firma,DC=local",
    };

    public string Provider => "fake";

    /// <summary>
    /// The reported count is the full array length (6), regardless of the settings.
    /// </summary>
    public Task<AdTestResultDto> TestAsync(AdSettings s, CancellationToken ct = default)
        => Task.FromResult(string.IsNullOrWhiteSpace(s.Host)
            ? new AdTestResultDto(false, "Bitte einen AD-Server (Host) angeben.", 0)
            : new AdTestResultDto(true, null, Users.Length));

    /// <summary>
    /// A configured host always yields the fixed Base, whatever host or BaseDn is set.
    /// </summary>
    public Task<string?> DiscoverBaseDnAsync(AdSettings s, CancellationToken ct = default)
        => Task.FromResult<string?>(string.IsNullOrWhiteSpace(s.Host) ? null : Base);

    public Task<bool> ValidateUserAsync(AdSettings s, string userPrincipal, string password, CancellationToken ct = default)
    {
        // The password check runs first; the blank check also guards the Trim call below against
        // null.
        if (password != TestPassword || string.IsNullOrWhiteSpace(userPrincipal)) return Task.FromResult(false);
        var p = userPrincipal.Trim();
        var samPart = p.Contains('\\') ? p[(p.LastIndexOf('\\') + 1)..] : p;
        // The domain label comes from the configured BaseDn, falling back to Base when BaseDn is
        // blank.
        var dns = DnUtil.DomainLabel(string.IsNullOrWhiteSpace(s.BaseDn) ? Base : s.BaseDn);
        var ok = Users.Any(u =>
        {
            var byUpn = !string.IsNullOrWhiteSpace(u.Upn) && string.Equals(u.Upn, p, StringComparison.OrdinalIgnoreCase);
            // Either "sam@label" or a bare or down-level sAMAccountName is accepted, compared
            // case-insensitively; "user@other" matches neither arm, because samPart then keeps the
            // '@' suffix.
            var bySam = !string.IsNullOrWhiteSpace(u.SamAccountName) &&
                        (string.Equals(u.SamAccountName + "@" + dns, p, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(u.SamAccountName, samPart, StringComparison.OrdinalIgnoreCase));
            return byUpn || bySam;
        });
        return Task.FromResult(ok);
    }

    public Task<List<AdOuDto>> ListOusAsync(AdSettings s, CancellationToken ct = default)
    {
        // Basis ganz oben einfügen, danach alle OUs nach DN sortiert.
        var list = new List<AdOuDto>
        {
            new(Base, DnUtil.DomainLabel(Base) + " (ganze Domäne)", null, 0),
        };
        // Sorting by the full DN string ignores case; the base entry stays first because it is
        // added before the sort.
        list.AddRange(Ous.Select(o => new AdOuDto(o.Dn, o.Name, DnUtil.Parent(o.Dn), DnUtil.OuDepth(o.Dn))).OrderBy(o => o.Dn, StringComparer.OrdinalIgnoreCase));
        return Task.FromResult(list);
    }

    public Task<List<AdUser>> ListUsersAsync(AdSettings s, IEnumerable<string> ouDns, CancellationToken ct = default)
    {
        // Duplicate OU DNs are removed case-insensitively. An empty selection yields an empty user
        // list.
        var selected = ouDns.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // A user matches when their OU equals a selected DN or lies below it. Selecting
        // "DC=firma,DC=local" matches every mapped OU, since each ends with ",DC=firma,DC=local".
        bool InSelected(string userOu) => selected.Any(sel =>
            userOu.Equals(sel, StringComparison.OrdinalIgnoreCase) ||
            userOu.EndsWith("," + sel, StringComparison.OrdinalIgnoreCase));
        // Users whose mail has no entry in UserOu are never returned. Results are ordered by mail,
        // ignoring case.
        var users = Users
            .Where(u => UserOu.TryGetValue(u.Email, out var ou) && InSelected(ou))
            .OrderBy(u => u.Email, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return Task.FromResult(users);
    }
}
