using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace PasswortSafe.WindowsClient;

/// <summary>
/// Offline-Speicher des Clients: einfache JSON-Dateien im Benutzerprofil
/// (%LOCALAPPDATA%\PassCircle\offline). Er hält die zuletzt online gelesenen Antworten,
/// die Anmeldedaten für die Offline-Anmeldung, die Warteschlange offline gemachter
/// Änderungen und die beim Nachspielen entstandenen Konflikte.
/// </summary>
public sealed class OfflineStore
{
    // Timer-Thread (Nachspielen) und Anfrage-Threads greifen gleichzeitig zu: ein Schloss für alle Dateien.
    private readonly object _lock = new();
    private readonly string _folder;

    private const int VerifierIterations = 100_000;
    private const string AccountsFile = "accounts";
    private const string DeptItemsFile = "deptItems";
    private const string QueueFile = "queue";
    private const string ConflictsFile = "conflicts";

    /// <summary>Ohne Angabe liegt der Speicher im lokalen Anwendungsdatenordner; Tests geben einen eigenen Ordner an.</summary>
    public OfflineStore(string? folder = null)
    {
        _folder = folder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PassCircle", "offline");
        Directory.CreateDirectory(_folder);
    }

    // ---- Offline-Anmeldung -----------------------------------------------------------

    /// <summary>
    /// Merkt sich eine erfolgreiche Online-Anmeldung. Der Master-Passwort-Hash wird nicht selbst
    /// gespeichert, sondern nur ein gesalzener PBKDF2-Prüfwert davon.
    /// </summary>
    public void SaveLoginSuccess(string email, string hash, string responseText, string serverUrl)
    {
        if (JsonNode.Parse(responseText) is not JsonObject response) return;
        // Der Server-Token wird nicht abgelegt: offline wird ohnehin ein eigener ausgestellt.
        response.Remove("token");
        var salt = RandomNumberGenerator.GetBytes(16);
        lock (_lock)
        {
            var accounts = Read(AccountsFile) as JsonObject ?? new JsonObject();
            accounts[NormalizeEmail(email)] = new JsonObject
            {
                ["salt"] = Convert.ToBase64String(salt),
                ["iterations"] = VerifierIterations,
                ["verifier"] = Convert.ToBase64String(Verifier(hash, salt, VerifierIterations)),
                ["response"] = response,
                ["serverUrl"] = serverUrl,
                ["savedAtUtc"] = DateTimeOffset.UtcNow.ToString("O")
            };
            Write(AccountsFile, accounts);
        }
    }

    /// <summary>
    /// Liefert die zwischengespeicherte Anmeldeantwort, wenn das Konto auf diesem Gerät schon
    /// online angemeldet war und der Hash passt; sonst null.
    /// </summary>
    public JsonObject? VerifyOfflineLogin(string email, string hash)
    {
        var account = Account(email);
        if (account == null) return null;
        try
        {
            var salt = Convert.FromBase64String(account["salt"]!.GetValue<string>());
            var expected = Convert.FromBase64String(account["verifier"]!.GetValue<string>());
            var iterations = account["iterations"]!.GetValue<int>();
            // Vergleich in konstanter Zeit.
            if (!CryptographicOperations.FixedTimeEquals(Verifier(hash, salt, iterations), expected)) return null;
            return account["response"]?.DeepClone() as JsonObject;
        }
        catch { return null; }
    }

    /// <summary>KDF-Iterationen aus der zwischengespeicherten Anmeldeantwort (für prelogin).</summary>
    public int? CachedKdfIterations(string email)
    {
        try { return (int?)Account(email)?["response"]?["kdfIterations"]; }
        catch { return null; }
    }

    JsonObject? Account(string email)
    {
        lock (_lock)
            return (Read(AccountsFile) as JsonObject)?[NormalizeEmail(email)] as JsonObject;
    }

    static string NormalizeEmail(string email) => email.Trim().ToLowerInvariant();

    static byte[] Verifier(string hash, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(hash), salt, iterations, HashAlgorithmName.SHA256, 32);

    // ---- Zwischengespeicherte Antworten ----------------------------------------------

    public void SaveBody(string key, string text)
    {
        lock (_lock) WriteText(key, text);
    }

    public string? GetBody(string key)
    {
        lock (_lock)
        {
            var path = FilePath(key);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
    }

    public void SaveDeptItems(string deptId, string text)
    {
        var items = JsonNode.Parse(text);
        lock (_lock)
        {
            var all = Read(DeptItemsFile) as JsonObject ?? new JsonObject();
            all[deptId.ToLowerInvariant()] = items;
            Write(DeptItemsFile, all);
        }
    }

    /// <summary>Einträge einer Abteilung; null, wenn sie nie online gelesen wurden.</summary>
    public string? GetDeptItems(string deptId)
    {
        lock (_lock)
            return (Read(DeptItemsFile) as JsonObject)?[deptId.ToLowerInvariant()]?.ToJsonString();
    }

    /// <summary>Alle zwischengespeicherten Abteilungslisten: Abteilungs-ID → Einträge.</summary>
    public JsonObject GetAllDeptItems()
    {
        lock (_lock)
            return Read(DeptItemsFile) as JsonObject ?? new JsonObject();
    }

    /// <summary>
    /// Lädt die persönliche Liste (deptId null) oder die einer Abteilung, ändert sie und speichert
    /// sie wieder. Eine nie gelesene Abteilungsliste wird dabei nicht angelegt: sie bliebe unvollständig.
    /// </summary>
    public void MutateItemList(string? deptId, Action<JsonArray> change)
    {
        lock (_lock)
        {
            if (deptId == null)
            {
                var list = Read("vaultItems") as JsonArray ?? new JsonArray();
                change(list);
                Write("vaultItems", list);
                return;
            }
            var all = Read(DeptItemsFile) as JsonObject ?? new JsonObject();
            var key = deptId.ToLowerInvariant();
            var items = all[key] as JsonArray;
            change(items ?? new JsonArray());
            if (items == null) return;
            Write(DeptItemsFile, all);
        }
    }

    // ---- Warteschlange und Konflikte -------------------------------------------------

    public void Enqueue(JsonObject op) => Append(QueueFile, op);

    public int QueueCount() => LoadQueue().Count;

    public JsonArray LoadQueue()
    {
        lock (_lock) return Read(QueueFile) as JsonArray ?? new JsonArray();
    }

    /// <summary>Entfernt nachgespielte Vorgänge anhand ihrer Warteschlangen-ID.</summary>
    public void RemoveQueued(IEnumerable<string> ids) => RemoveWhere(QueueFile, ids.ToHashSet(StringComparer.OrdinalIgnoreCase));

    public void AddConflict(JsonObject conflict) => Append(ConflictsFile, conflict);

    public int ConflictCount() => LoadConflicts().Count;

    public JsonArray LoadConflicts()
    {
        lock (_lock) return Read(ConflictsFile) as JsonArray ?? new JsonArray();
    }

    /// <summary>Verwirft einen Konflikt (ID = die des Warteschlangen-Vorgangs); false, wenn es ihn nicht gibt.</summary>
    public bool RemoveConflict(string id) => RemoveWhere(ConflictsFile, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { id }) > 0;

    void Append(string name, JsonObject entry)
    {
        lock (_lock)
        {
            var list = Read(name) as JsonArray ?? new JsonArray();
            list.Add(entry.DeepClone());
            Write(name, list);
        }
    }

    int RemoveWhere(string name, HashSet<string> ids)
    {
        lock (_lock)
        {
            var list = Read(name) as JsonArray ?? new JsonArray();
            var hits = list.OfType<JsonObject>().Where(x => ids.Contains(x["id"]?.GetValue<string>() ?? "")).ToList();
            foreach (var hit in hits) list.Remove(hit);
            if (hits.Count > 0) Write(name, list);
            return hits.Count;
        }
    }

    // ---- Dateien ---------------------------------------------------------------------

    string FilePath(string name)
    {
        // Nur feste, einfache Namen: kein Weg aus dem Speicherordner hinaus.
        if (name.Length == 0 || !name.All(char.IsAsciiLetterOrDigit))
            throw new ArgumentException("Ungültiger Speichername: " + name);
        return Path.Combine(_folder, name + ".json");
    }

    /// <summary>Liest eine Datei als JSON; fehlt sie oder ist sie kaputt, null.</summary>
    JsonNode? Read(string name)
    {
        var path = FilePath(name);
        try { return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) : null; }
        catch { return null; }
    }

    void Write(string name, JsonNode node) => WriteText(name, node.ToJsonString());

    /// <summary>
    /// Schreibt erst in eine Hilfsdatei und ersetzt dann die eigentliche Datei, damit ein Absturz
    /// mitten im Schreiben keine halbe Datei hinterlässt.
    /// </summary>
    void WriteText(string name, string text)
    {
        var path = FilePath(name);
        File.WriteAllText(path + ".tmp", text);
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
