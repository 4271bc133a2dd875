/*
 * Sits between the embedded web view and the remote server. While online, HandleAsync forwards
 * each request over HTTP and copies successful responses for login, vault, department, branding,
 * license and registration-status endpoints into OfflineStore. Once a network error switches the
 * proxy to offline mode, it answers the same API from that store and records creates, updates and
 * trashes as queued operations. A 15-second probe timer then polls the server; when the server
 * answers, it exchanges the device token for a server token and replays the queue. Replay turns
 * stale updates into stored conflicts and maps temporary ids to server ids. Paths under
 * /api/offline/ are answered locally in both modes.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace PasswortSafe.WindowsClient;

/// <summary>
/// Endpunkt für die Anfragen des WebView. Online reicht er alle Aufrufe an den echten Server
/// weiter und füllt dabei den Offline-Speicher. Ist der Server nicht zu erreichen, beantwortet er
/// die App-API aus diesem Speicher; Änderungen landen in der Warteschlange und werden beim
/// nächsten Verbindungsaufbau wieder eingespielt (siehe ReplayQueueAsync).
/// </summary>
public sealed class OfflineProxy
{
    /// <summary>
    /// Shared by every path: online caching, offline answers, the operation queue, the id map and
    /// the conflict list all read and write this one store.
    /// </summary>
    private readonly OfflineStore _store;
    /// <summary>
    /// Capacity of one, so only one replay runs at a time. ReplayQueueAsync takes it with
    /// WaitAsync(0), so a second trigger (a request in HandleAsync or the probe timer) is dropped
    /// instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _replayGate = new(1, 1);
    private string _serverUrl;
    /// <summary>
    /// Volatile because request handling reads it while the probe timer callback writes it from a
    /// thread-pool thread.
    /// </summary>
    private volatile bool _offline;
    /// <summary>
    /// Non-null only while offline: StartProbeTimer creates it and StopProbeTimer disposes it and
    /// clears it again.
    /// </summary>
    private System.Threading.Timer? _probeTimer;

    /// <summary>
    /// Used for forwarded requests, token refresh and replay. A timeout surfaces as
    /// TaskCanceledException, which IsNetworkError counts as a network error, so a server that is
    /// slow beyond 60 seconds switches the proxy to offline.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler())
    { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// A short timeout, so a health probe on each 15-second tick fails fast when the server is
    /// unreachable.
    /// </summary>
    private readonly HttpClient _probe = new(new HttpClientHandler())
    { Timeout = TimeSpan.FromSeconds(3) };

    /// <summary>Wird bei jedem Moduswechsel aufgerufen (true = jetzt offline).</summary>
    public event Action<bool>? OfflineChanged;

    /// <summary>Liefert den aktuell gewünschten Geräte-Token; für den Anmelde-Tausch im Probe-Timer.</summary>
    public Func<string?>? DeviceTokenProvider { get; set; }

    public bool IsOffline => _offline;

    /// <summary>
    /// When the proxy starts offline, probing begins at once. OfflineChanged is not raised, because
    /// _offline is assigned directly rather than through SetOffline.
    /// </summary>
    public OfflineProxy(OfflineStore store, string serverUrl, bool initialOffline)
    {
        _store = store;
        _serverUrl = serverUrl.TrimEnd('/');
        _offline = initialOffline;
        if (initialOffline)
            StartProbeTimer();
    }

    /// <summary>
    /// Changes only the target of later forwards, probes and replays; the mode and the timer stay
    /// as they are.
    /// </summary>
    public void SetServerUrl(string url) => _serverUrl = url.TrimEnd('/');

    /// <summary>Bearbeitet eine WebResourceRequested-Anfrage.</summary>
    public async Task<ProxyResponse> HandleAsync(string method, Uri uri, byte[]? body, List<KeyValuePair<string, string>> headers)
    {
        // AbsolutePath drops the query string, so routing and caching ignore it; ForwardAsync
        // still sends PathAndQuery.
        var path = uri.AbsolutePath;
        // Verwaltung des Offline-Speichers wird immer lokal beantwortet.
        if (path.StartsWith("/api/offline/", StringComparison.OrdinalIgnoreCase))
            return HandleOfflineAdmin(method, path);
        if (!_offline)
        {
            // When no Authorization header is present, FirstOrDefault yields a default pair whose
            // Value is null, so auth is null.
            var auth = headers.FirstOrDefault(h => h.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase)).Value;
            // Ein offline ausgestellter Token gilt beim Server nicht: neu anmelden lassen.
            if (auth != null && auth.StartsWith("Bearer offline-", StringComparison.Ordinal))
                return Json(401, new JsonObject { ["message"] = "Die Offline-Sitzung ist abgelaufen – bitte neu anmelden." });
            try
            {
                var resp = await ForwardAsync(method, uri, body, headers);
                // The request body is decoded as well (an empty array when null), because caching
                // a login needs the email and hash that were sent.
                TeeIntoCache(method, path, Encoding.UTF8.GetString(body ?? []), resp);
                // Liegt noch etwas in der Warteschlange, im Hintergrund nachspielen.
                if (auth != null && _store.QueueCount() > 0)
                    _ = Task.Run(() => ReplayQueueAsync(auth));
                return resp;
            }
            catch (Exception ex) when (IsNetworkError(ex))
            {
                // Starts the probe timer and raises OfflineChanged, then falls through so the
                // request is still answered from the store.
                SetOffline(true);
            }
        }
        return OfflineAnswer(method, uri, Encoding.UTF8.GetString(body ?? []));
    }

    /// <summary>
    /// HttpClient timeouts arrive as TaskCanceledException, which derives from
    /// OperationCanceledException; HttpRequestException covers refused connections and DNS
    /// failures.
    /// </summary>
    static bool IsNetworkError(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or OperationCanceledException;

    /// <summary>
    /// Rebuilds the request against _serverUrl. Host and Content-Length are left for HttpClient to
    /// set, and Origin and Referer are dropped. Content-Type is held back because it is a content
    /// header that request headers do not accept.
    /// </summary>
    async Task<ProxyResponse> ForwardAsync(string method, Uri uri, byte[]? body, List<KeyValuePair<string, string>> headers)
    {
        var target = _serverUrl + uri.PathAndQuery;
        using var req = new HttpRequestMessage(new HttpMethod(method), target);
        string? contentType = null;
        foreach (var (name, value) in headers)
        {
            if (name.Equals("Host", StringComparison.OrdinalIgnoreCase)) continue;
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) { contentType = value; continue; }
            if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
            if (name.Equals("Origin", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Referer", StringComparison.OrdinalIgnoreCase)) continue;
            req.Headers.TryAddWithoutValidation(name, value);
        }
        // Content is attached only for a non-empty body, so an empty POST goes out without content
        // and any Content-Type header is discarded.
        if (body is { Length: > 0 })
        {
            req.Content = new ByteArrayContent(body);
            if (contentType != null) req.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
        }
        // Error statuses do not throw here, so 4xx and 5xx responses pass through to the web view
        // unchanged and do not trigger offline mode.
        using var resp = await _http.SendAsync(req);
        var data = await resp.Content.ReadAsByteArrayAsync();
        // When the server sends no content type, application/json is assumed.
        var ct = resp.Content.Headers.ContentType?.ToString() ?? "application/json";
        return new ProxyResponse((int)resp.StatusCode, resp.ReasonPhrase ?? "", data, ct);
    }

    /// <summary>Online mitgelesene Antworten in den Offline-Speicher übernehmen.</summary>
    void TeeIntoCache(string method, string path, string requestBody, ProxyResponse resp)
    {
        if (resp.Status != 200) return;
        try
        {
            var text = Encoding.UTF8.GetString(resp.Body);
            var get = method.Equals("GET", StringComparison.OrdinalIgnoreCase);
            // A login is cached together with the email and master-password hash from the request
            // and the current server URL, so VerifyOfflineLogin can check a later offline login
            // against it.
            if (method.Equals("POST", StringComparison.OrdinalIgnoreCase) && PathIs(path, "/api/auth/login"))
            {
                var req = JsonNode.Parse(requestBody);
                var email = req?["email"]?.GetValue<string>();
                var hash = req?["masterPasswordHash"]?.GetValue<string>();
                if (email != null && hash != null) _store.SaveLoginSuccess(email, hash, text, _serverUrl);
            }
            else if (get && PathIs(path, "/api/vault/items")) _store.SaveBody("vaultItems", text);
            else if (get && PathIs(path, "/api/departments")) _store.SaveBody("departments", text);
            else if (get && TryDeptItemsPath(path, out var deptId)) _store.SaveDeptItems(deptId, text);
            else if (get && PathIs(path, "/api/branding")) _store.SaveBody("branding", text);
            else if (get && PathIs(path, "/api/license")) _store.SaveBody("license", text);
            else if (get && PathIs(path, "/api/auth/registration-status")) _store.SaveBody("regStatus", text);
        }
        catch { /* kaputte Antwort nicht cachen */ }
    }

    /// <summary>
    /// Trims trailing slashes from the actual path and compares case-insensitively:
    /// "/api/vault/items/" matches "/api/vault/items", but "/api/vault/items/x" does not.
    /// </summary>
    static bool PathIs(string path, string expected) =>
        string.Equals(path.TrimEnd('/'), expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts exactly "/api/departments/{guid}/items", ignoring leading and trailing slashes. For
    /// example, "/API/Departments/ABCD…/items" yields deptId "abcd…". The lower-casing gives one
    /// store key whatever case the web view used.
    /// </summary>
    static bool TryDeptItemsPath(string path, out string deptId)
    {
        deptId = "";
        var seg = path.Trim('/').Split('/');
        if (seg.Length == 4 && seg[0].Equals("api", StringComparison.OrdinalIgnoreCase)
            && seg[1].Equals("departments", StringComparison.OrdinalIgnoreCase)
            && seg[3].Equals("items", StringComparison.OrdinalIgnoreCase)
            && Guid.TryParse(seg[2], out _))
        {
            deptId = seg[2].ToLowerInvariant();
            return true;
        }
        return false;
    }

    // ---- Offline-Antworten ---------------------------------------------------------------

    ProxyResponse OfflineAnswer(string method, Uri uri, string bodyText)
    {
        var path = uri.AbsolutePath;
        var get = method.Equals("GET", StringComparison.OrdinalIgnoreCase);
        var post = method.Equals("POST", StringComparison.OrdinalIgnoreCase);
        var put = method.Equals("PUT", StringComparison.OrdinalIgnoreCase);
        try
        {
            if (post && PathIs(path, "/api/auth/prelogin"))
            {
                // Returns the KDF iteration count cached for this email, or a fixed default when
                // none is stored; a missing email becomes "".
                var email = JsonNode.Parse(bodyText)?["email"]?.GetValue<string>() ?? "";
                return Json(200, new JsonObject
                {
                    ["kdfIterations"] = _store.CachedKdfIterations(email) ?? 600000
                });
            }
            if (post && PathIs(path, "/api/auth/login"))
            {
                var req = JsonNode.Parse(bodyText);
                var email = req?["email"]?.GetValue<string>() ?? "";
                var hash = req?["masterPasswordHash"]?.GetValue<string>() ?? "";
                // Null means the credentials do not match or the account was never cached;
                // otherwise the stored login response comes back as an object that the token
                // fields are added to.
                var result = _store.VerifyOfflineLogin(email, hash);
                if (result == null)
                    return Json(401, new JsonObject
                    {
                        ["message"] = "Offline-Anmeldung nicht möglich: E-Mail oder Master-Passwort falsch – oder dieses Konto war auf diesem Gerät noch nie online angemeldet."
                    });
                // This prefix is what HandleAsync checks for once the proxy is back online.
                result["token"] = "offline-" + Guid.NewGuid().ToString("N");
                // 28800 seconds is eight hours.
                result["expiresInSeconds"] = 28800;
                return Json(200, result);
            }
            // Answered for any method, unlike the GET-only routes below; the literal bodies are
            // used only when nothing was ever cached.
            if (PathIs(path, "/api/auth/registration-status"))
                return CachedOr(get, "regStatus", """{"allowOpenRegistration":false,"rememberMaxHours":0,"adLoginEnabled":false}""");
            if (get && PathIs(path, "/api/branding"))
                return CachedOr(true, "branding", """{"footerText":"PassCircle","privacyUrl":null,"homepageUrl":null,"version":"offline"}""");
            if (get && PathIs(path, "/api/license"))
                return CachedOr(true, "license", """{"edition":"full","isTrialBuild":false,"daysRemaining":-1,"expired":false,"licensee":null}""");

            // Empty arrays as fallback let the UI show an empty list instead of an error.
            if (get && PathIs(path, "/api/vault/items"))
                return CachedOr(true, "vaultItems", "[]");
            if (get && PathIs(path, "/api/departments"))
                return CachedOr(true, "departments", "[]");
            // Department item lists have no fallback: a department never loaded online gets the
            // 503.
            if (get && TryDeptItemsPath(path, out var deptId))
            {
                var cached = _store.GetDeptItems(deptId);
                return cached == null ? OfflineError() : Raw(200, cached);
            }
            // Personal-vault mutations pass a null deptId and department routes pass the
            // department id; the same three queue methods serve both.
            if (post && PathIs(path, "/api/vault/items"))
                return QueueCreate(null, bodyText);
            if (put && TryItemPath(path, "/api/vault/items/", out var itemId))
                return QueueUpdate(null, itemId, bodyText);
            if (post && PathIs(path, "/api/vault/items/trash"))
                return QueueTrash(null, bodyText);
            if (post && TryDeptItemsPath(path, out var createDeptId))
                return QueueCreate(createDeptId, bodyText);
            if (put && TryDeptItemPath(path, out var updateDeptId, out var updateItemId))
                return QueueUpdate(updateDeptId, updateItemId, bodyText);
            if (post && TryDeptTrashPath(path, out var trashDeptId))
                return QueueTrash(trashDeptId, bodyText);
        }
        catch { /* Speicher kaputt? Dann unten der Fehler */ }
        return OfflineError();
    }

    /// <summary>
    /// Always answers 200, with the cached body text or the fallback literal.
    /// </summary>
    ProxyResponse CachedOr(bool get, string key, string fallback)
    {
        var cached = _store.GetBody(key);
        return Raw(200, cached ?? fallback);
    }

    static ProxyResponse OfflineError() =>
        Json(503, new JsonObject { ["message"] = "Offline – diese Funktion ist ohne Server-Verbindung nicht verfügbar." });

    /// <summary>
    /// The remainder after the prefix must parse as one GUID. "/api/vault/items/{guid}/" matches,
    /// while "/api/vault/items/trash" and paths with further segments fail the parse.
    /// </summary>
    static bool TryItemPath(string path, string prefix, out string id)
    {
        id = "";
        if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        var rest = path[prefix.Length..].Trim('/');
        if (!Guid.TryParse(rest, out _)) return false;
        id = rest.ToLowerInvariant();
        return true;
    }

    /// <summary>
    /// Matches "/api/departments/{guid}/items/{guid}" with exactly five segments; both ids are
    /// lower-cased for case-insensitive lookups.
    /// </summary>
    static bool TryDeptItemPath(string path, out string deptId, out string itemId)
    {
        deptId = "";
        itemId = "";
        var seg = path.Trim('/').Split('/');
        if (seg.Length == 5 && seg[0].Equals("api", StringComparison.OrdinalIgnoreCase)
            && seg[1].Equals("departments", StringComparison.OrdinalIgnoreCase)
            && seg[3].Equals("items", StringComparison.OrdinalIgnoreCase)
            && Guid.TryParse(seg[2], out _) && Guid.TryParse(seg[4], out _))
        {
            deptId = seg[2].ToLowerInvariant();
            itemId = seg[4].ToLowerInvariant();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same five-segment shape as TryDeptItemPath, but the last segment must be "trash". Because
    /// "trash" is not a GUID, the two matchers never both accept a path.
    /// </summary>
    static bool TryDeptTrashPath(string path, out string deptId)
    {
        deptId = "";
        var seg = path.Trim('/').Split('/');
        if (seg.Length == 5 && seg[0].Equals("api", StringComparison.OrdinalIgnoreCase)
            && seg[1].Equals("departments", StringComparison.OrdinalIgnoreCase)
            && seg[3].Equals("items", StringComparison.OrdinalIgnoreCase)
            && seg[4].Equals("trash", StringComparison.OrdinalIgnoreCase)
            && Guid.TryParse(seg[2], out _))
        {
            deptId = seg[2].ToLowerInvariant();
            return true;
        }
        return false;
    }

    // ---- Warteschlange ----------------------------------------------------------------

    /// <summary>Anlegen offline: lokal mit einer temporären ID einfügen, in die Warteschlange.</summary>
    ProxyResponse QueueCreate(string? deptId, string bodyText)
    {
        if (JsonNode.Parse(bodyText) is not JsonObject req) return OfflineError();
        // The temporary id is a plain GUID and shows up in the cache and in later update or trash
        // requests; the queue entry gets its own separate id.
        var tempId = Guid.NewGuid().ToString();
        // Round-trip ("O") format, so IsNewer can parse the value back exactly.
        var now = DateTimeOffset.UtcNow.ToString("O");
        var dto = new JsonObject
        {
            ["id"] = tempId,
            ["type"] = req["type"]?.DeepClone(),
            ["name"] = req["name"]?.DeepClone(),
            ["data"] = req["data"]?.DeepClone(),
            ["folderId"] = req["folderId"]?.DeepClone(),
            ["favorite"] = req["favorite"]?.DeepClone(),
            ["createdAt"] = now,
            ["updatedAt"] = now
        };
        // The new item goes to the front of the cached list. A clone is inserted so that the
        // stored list and the returned object share no node.
        _store.MutateItemList(deptId, arr => arr.Insert(0, dto.DeepClone()));
        // The original body text is queued, not the dto, so the server later assigns its own id;
        // tempId links that id back through the id map during replay.
        _store.Enqueue(new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["op"] = "create",
            ["deptId"] = deptId,
            ["tempId"] = tempId,
            ["body"] = bodyText,
            ["queuedAtUtc"] = now
        });
        return Json(200, dto);
    }

    /// <summary>
    /// Returns 404 and queues nothing when the item is not in the cached list for this scope.
    /// Otherwise the request fields overwrite the cached copy, updatedAt is set to now, and the
    /// update is queued together with its base timestamp.
    /// </summary>
    ProxyResponse QueueUpdate(string? deptId, string itemId, string bodyText)
    {
        if (JsonNode.Parse(bodyText) is not JsonObject req) return OfflineError();
        string? baseUpdatedAt = null;
        JsonObject? updated = null;
        var now = DateTimeOffset.UtcNow.ToString("O");
        _store.MutateItemList(deptId, arr =>
        {
            var node = arr.OfType<JsonObject>()
                .FirstOrDefault(x => string.Equals(x["id"]?.GetValue<string>(), itemId, StringComparison.OrdinalIgnoreCase));
            if (node == null) return;
            // The timestamp is read before the cached item is changed. It is the base for conflict
            // detection: the last known server state. After an earlier queued edit of the same item
            // the cache holds the local edit time, so that edit's base is taken instead.
            var earlier = _store.LoadQueue().OfType<JsonObject>().LastOrDefault(op => op["op"]?.GetValue<string>() == "update"
                && op["deptId"]?.GetValue<string>() == deptId && string.Equals(op["itemId"]?.GetValue<string>(), itemId, StringComparison.OrdinalIgnoreCase));
            // Example: the server state is 10:00. A first offline edit at 11:00 queues base 10:00
            // and sets the cache to 11:00. A second edit finds the first queued op and also uses
            // 10:00, so both compare against the real server state.
            baseUpdatedAt = earlier != null ? earlier["baseUpdatedAt"]?.GetValue<string>() : node["updatedAt"]?.GetValue<string>();
            node["type"] = req["type"]?.DeepClone();
            node["name"] = req["name"]?.DeepClone();
            node["data"] = req["data"]?.DeepClone();
            node["folderId"] = req["folderId"]?.DeepClone();
            node["favorite"] = req["favorite"]?.DeepClone();
            node["updatedAt"] = now;
            // Cloned inside the callback because node stays in the stored list.
            updated = node.DeepClone() as JsonObject;
        });
        if (updated == null)
            return Json(404, new JsonObject { ["message"] = "Eintrag nicht gefunden." });
        _store.Enqueue(new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["op"] = "update",
            ["deptId"] = deptId,
            ["itemId"] = itemId,
            ["baseUpdatedAt"] = baseUpdatedAt,
            ["body"] = bodyText,
            ["queuedAtUtc"] = now
        });
        return Json(200, updated);
    }

    /// <summary>
    /// Ids are lower-cased into a set. count covers only items found in the cache, but the trash op
    /// is queued in every case, so the server still receives the request during replay.
    /// </summary>
    ProxyResponse QueueTrash(string? deptId, string bodyText)
    {
        var req = JsonNode.Parse(bodyText) as JsonObject;
        var idsArr = req?["ids"] as JsonArray;
        var ids = idsArr?.Select(x => x?.GetValue<string>()?.ToLowerInvariant())
                    .Where(x => x != null).Cast<string>().ToHashSet() ?? new HashSet<string>();
        var count = 0;
        _store.MutateItemList(deptId, arr =>
        {
            // Matches are collected with ToList first, because removing from the array while
            // enumerating it would fail.
            foreach (var node in arr.OfType<JsonObject>().Where(x => ids.Contains(x["id"]?.GetValue<string>()?.ToLowerInvariant() ?? "")).ToList())
            {
                arr.Remove(node);
                count++;
            }
        });
        _store.Enqueue(new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["op"] = "trash",
            ["deptId"] = deptId,
            ["body"] = bodyText,
            ["queuedAtUtc"] = DateTimeOffset.UtcNow.ToString("O")
        });
        return Json(200, new JsonObject { ["trashed"] = count });
    }

    // ---- Offline-Verwaltung -----------------------------------------------------------

    ProxyResponse HandleOfflineAdmin(string method, string path)
    {
        if (PathIs(path, "/api/offline/status"))
            return Json(200, new JsonObject
            {
                ["offline"] = _offline,
                ["queued"] = _store.QueueCount(),
                ["conflicts"] = _store.ConflictCount(),
                ["serverUrl"] = _serverUrl
            });
        if (PathIs(path, "/api/offline/conflicts") && method.Equals("GET", StringComparison.OrdinalIgnoreCase))
            return Raw(200, _store.LoadConflicts().ToJsonString());
        if (method.Equals("DELETE", StringComparison.OrdinalIgnoreCase)
            && path.StartsWith("/api/offline/conflicts/", StringComparison.OrdinalIgnoreCase))
        {
            // The id is whatever follows the prefix, minus slashes; RemoveConflict decides whether
            // it exists.
            var id = path["/api/offline/conflicts/".Length..].Trim('/');
            return _store.RemoveConflict(id)
                ? new ProxyResponse(204, "No Content", [], "application/json")
                : Json(404, new JsonObject { ["message"] = "Konflikt nicht gefunden." });
        }
        return Json(404, new JsonObject { ["message"] = "Unbekannter Offline-Endpunkt." });
    }

    // ---- Modus-Umschaltung und Nacharbeiten -------------------------------------------

    void SetOffline(bool offline)
    {
        if (_offline == offline) return;
        _offline = offline;
        if (offline) StartProbeTimer();
        else StopProbeTimer();
        OfflineChanged?.Invoke(offline);
    }

    void StartProbeTimer()
    {
        // ??= keeps repeated calls from creating a second timer. The async lambda runs as a
        // fire-and-forget callback, so all its exceptions are caught inside. The first tick comes
        // after 15 seconds, then every 15 seconds.
        _probeTimer ??= new System.Threading.Timer(async _ =>
        {
            try
            {
                // The Replace turns the space into a slash, so the probe requests "/api/health" on
                // the current server URL.
                using var resp = await _probe.GetAsync(_serverUrl + "/api health".Replace(" ", "/"));
                if (!resp.IsSuccessStatusCode) return;
                // Any success status switches back to online. SetOffline(false) disposes this
                // timer from inside its own callback, but the rest of this tick still runs.
                SetOffline(false);
                // Token-Tausch: der Offline-Token hat mit dem Server-JWT nichts zu tun.
                var deviceToken = DeviceTokenProvider?.Invoke();
                // Nothing is queued, so no token exchange is needed. The web interface logs in
                // again through the offline-token check in HandleAsync.
                if (deviceToken != null && _store.QueueCount() > 0)
                {
                    // When no token comes back, the queue stays in the store. The timer is already
                    // stopped, so the next replay attempt comes from HandleAsync when an online
                    // request carries an Authorization header.
                    var jwt = await RefreshTokenAsync(deviceToken);
                    if (jwt != null) await ReplayQueueAsync("Bearer " + jwt);
                }
            }
            catch { /* nächster Versuch beim nächsten Takt */ }
        }, null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
    }

    void StopProbeTimer()
    {
        _probeTimer?.Dispose();
        _probeTimer = null;
    }

    /// <summary>
    /// Posts {"deviceToken": …} as JSON and returns the "token" field of the response. A
    /// non-success status, a network error or unexpected JSON all give null.
    /// </summary>
    async Task<string?> RefreshTokenAsync(string deviceToken)
    {
        try
        {
            using var resp = await _http.PostAsync(_serverUrl + "/api/auth/device/refresh",
                new StringContent(
                    System.Text.Json.JsonSerializer.Serialize(new { deviceToken }),
                    Encoding.UTF8, "application/json"));
            if (!resp.IsSuccessStatusCode) return null;   // gesperrtes Gerät u. a.
            var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync());
            return json?["token"]?.GetValue<string>();
        }
        catch { return null; }
    }

    /// <summary>
    /// Runs in four phases: fetch the server timestamps for every scope in the queue, replay the
    /// ops in queue order, remove finished ops and prune the id map, then refetch the lists into
    /// the cache. The gate is released in finally on every path.
    /// </summary>
    async Task ReplayQueueAsync(string authorizationHeader)
    {
        if (!await _replayGate.WaitAsync(0)) return;   // parallel schon im Gange
        try
        {
            var queue = _store.LoadQueue();
            // Returning inside the try still releases the gate through finally.
            if (queue.Count == 0) return;

            // Serverstände je Bereich nur einmal abholen – Konfliktprüfung gegen den
            // Stand VOR dem Nachspielen.
            var serverStates = new Dictionary<string, Dictionary<string, string>>();
            // Each scope (deptId, with "" for the personal vault) is fetched once. If any fetch
            // fails, the whole run stops before sending anything, and the queue stays untouched.
            foreach (var scope in queue.OfType<JsonObject>().Select(op => op["deptId"]?.GetValue<string>() ?? "").Distinct().ToList())
            {
                var path = scope == "" ? "/api/vault/items" : $"/api/departments/{scope}/items";
                var json = await GetWithAuthAsync(path, authorizationHeader);
                if (json == null) return;   // Server doch nicht erreichbar – alles bleibt
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Builds an id-to-updatedAt map. A response that is not an array gives an empty
                // map, and every update in that scope then takes the "deleted or moved" conflict
                // branch.
                foreach (var item in JsonNode.Parse(json) as JsonArray ?? new JsonArray())
                    if (item is JsonObject o)
                    {
                        var id = o["id"]?.GetValue<string>();
                        var updatedAt = o["updatedAt"]?.GetValue<string>();
                        if (id != null && updatedAt != null) map[id] = updatedAt;
                    }
                serverStates[scope] = map;
            }

            // This map holds temp ids from offline creates and the ids the server assigned to
            // them. Later updates and trashes use it, in this run and (saved below) in later runs,
            // so queue order matters: a create has to be replayed before any operation that refers
            // to its temp id; while that create waits for the next run, those operations wait too.
            var idMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);   // tempId -> Server-Id
            // Mappings saved by an earlier run are loaded first, so ops that waited for a create
            // in that run can now resolve its temp id.
            foreach (var (tempId, serverId) in JsonNode.Parse(_store.GetBody("idMap") ?? "{}") as JsonObject ?? new JsonObject())
                if (serverId != null) idMap[tempId] = serverId.GetValue<string>();
            var remaining = new JsonArray();
            // Looks only at ops already put back in this run. Since ops are processed in order, a
            // create that failed earlier in this run blocks the later ops that refer to its temp
            // id.
            bool CreatePending(string? tempId) => remaining.OfType<JsonObject>().Any(r => r["op"]?.GetValue<string>() == "create"
                && string.Equals(r["tempId"]?.GetValue<string>(), tempId, StringComparison.OrdinalIgnoreCase));
            foreach (var op in queue.OfType<JsonObject>().ToList())
            {
                var opType = op["op"]?.GetValue<string>();
                var scope = op["deptId"]?.GetValue<string>() ?? "";
                var path = scope == "" ? "/api/vault/items" : $"/api/departments/{scope}/items";
                var reqBody = op["body"]?.GetValue<string>() ?? "{}";
                // A scope missing from serverStates falls back to an empty map.
                var map = serverStates.GetValueOrDefault(scope) ?? new Dictionary<string, string>();
                try
                {
                    switch (opType)
                    {
                        case "create":
                        {
                            var result = await SendWithAuthAsync("POST", path, reqBody, authorizationHeader);
                            // SendWithAuthAsync returns null only on a network error, so the op is
                            // kept. Any other status is final: 200 records the mapping, and
                            // everything else becomes a conflict and leaves the queue.
                            if (result == null) { remaining.Add(op.DeepClone()); break; }   // Netz weg
                            if (result.Value.Status == 200)
                            {
                                // Only a 200 response with an "id" field adds a mapping; without
                                // one the create still counts as done.
                                var newId = (JsonNode.Parse(result.Value.Body) as JsonObject)?["id"]?.GetValue<string>();
                                var tempId = op["tempId"]?.GetValue<string>();
                                if (newId != null && tempId != null) idMap[tempId] = newId;
                            }
                            else _store.AddConflict(WithReason(op, $"Server-Antwort {result.Value.Status}"));
                            break;
                        }
                        case "update":
                        {
                            var itemId = op["itemId"]?.GetValue<string>() ?? "";
                            // An item created offline has no earlier server state to compare
                            // against, so it skips the conflict check and is sent to its new
                            // server id, or waits for its create.
                            if (idMap.TryGetValue(itemId, out var mapped)) itemId = mapped;
                            else if (CreatePending(itemId)) { remaining.Add(op.DeepClone()); break; }
                            else if (!map.TryGetValue(itemId, out var srvUpdated))
                            {
                                _store.AddConflict(WithReason(op, "Eintrag wurde auf dem Server gelöscht oder verschoben."));
                                break;
                            }
                            else
                            {
                                var baseAt = op["baseUpdatedAt"]?.GetValue<string>();
                                // A conflict is recorded only when the server copy changed after
                                // the base by more than the one-second tolerance in IsNewer.
                                if (IsNewer(srvUpdated, baseAt))
                                {
                                    _store.AddConflict(WithReason(op, "Eintrag wurde zwischenzeitlich auf dem Server geändert."));
                                    break;
                                }
                            }
                            var result = await SendWithAuthAsync("PUT", path + "/" + itemId, reqBody, authorizationHeader);
                            if (result == null) { remaining.Add(op.DeepClone()); break; }
                            if (result.Value.Status != 200)
                                _store.AddConflict(WithReason(op, $"Server-Antwort {result.Value.Status}"));
                            break;
                        }
                        case "trash":
                        {
                            // Temporäre IDs offline angelegter Einträge durch die Server-IDs ersetzen.
                            var req = JsonNode.Parse(reqBody) as JsonObject;
                            // The whole trash waits when any of its ids belongs to a create still
                            // pending in this run.
                            if (req?["ids"] is JsonArray waiting && waiting.Any(i => CreatePending(i?.GetValue<string>())))
                            { remaining.Add(op.DeepClone()); break; }
                            // Temp ids are replaced in the parsed body, which is then serialized
                            // again; ids with no mapping are sent as they are.
                            if (req?["ids"] is JsonArray ids)
                                for (var i = 0; i < ids.Count; i++)
                                {
                                    var cur = ids[i]?.GetValue<string>();
                                    if (cur != null && idMap.TryGetValue(cur, out var mapped))
                                        ids[i] = mapped;
                                }
                            // When the stored body was not a JSON object, the original text is
                            // sent unchanged.
                            var trashBody = req?.ToJsonString() ?? reqBody;
                            var result = await SendWithAuthAsync("POST", path + "/trash", trashBody, authorizationHeader);
                            if (result == null) { remaining.Add(op.DeepClone()); break; }
                            if (result.Value.Status != 200)
                                _store.AddConflict(WithReason(op, $"Server-Antwort {result.Value.Status}"));
                            break;
                        }
                    }
                }
                catch (Exception ex) when (IsNetworkError(ex))
                {
                    // The op stays queued for the next run.
                    remaining.Add(op.DeepClone());
                }
            }

            // Every op not put back counts as done, including those turned into conflicts, since
            // the conflict list keeps its own copy.
            var remainingIds = remaining.OfType<JsonObject>()
                .Select(op => op["id"]?.GetValue<string>()).Where(id => id != null).Cast<string>().ToHashSet();
            var doneIds = queue.OfType<JsonObject>()
                .Select(op => op["id"]?.GetValue<string>()).Where(id => id != null).Cast<string>()
                .Where(id => !remainingIds.Contains(id)).ToHashSet();
            // Finished ops are removed by id, and the queue is then reloaded from the store rather
            // than replaced with remaining.
            _store.RemoveQueued(doneIds);
            // Zuordnungen, die noch wartende Vorgänge brauchen, für den nächsten Lauf aufheben.
            var queued = _store.LoadQueue().ToJsonString();
            // A mapping is kept only when its temp id still appears anywhere in the serialized
            // queue. The match is by substring, which also finds temp ids inside the stored body
            // strings of waiting trash ops.
            _store.SaveBody("idMap", new JsonObject(idMap.Where(m => queued.Contains(m.Key, StringComparison.OrdinalIgnoreCase))
                .Select(m => KeyValuePair.Create(m.Key, (JsonNode?)m.Value))).ToJsonString());

            // Frische Daten nachladen – die nächste Ansicht bleibt dadurch offline brauchbar.
            foreach (var (scope, _) in serverStates)
            {
                var path = scope == "" ? "/api/vault/items" : $"/api/departments/{scope}/items";
                var json = await GetWithAuthAsync(path, authorizationHeader);
                if (json != null)
                {
                    if (scope == "") _store.SaveBody("vaultItems", json);
                    else _store.SaveDeptItems(scope, json);
                }
            }
        }
        catch { /* Nacharbeiten ist best-effort */ }
        finally { _replayGate.Release(); }
    }

    static JsonObject WithReason(JsonObject op, string reason)
    {
        // The conflict entry is a copy, so the queued op itself is not modified.
        var copy = op.DeepClone() as JsonObject ?? new JsonObject();
        copy["reason"] = reason;
        return copy;
    }

    /// <summary>updatedAt am Server liegt nach baseUpdatedAt → jemand anderes hat geändert.</summary>
    static bool IsNewer(string serverUpdatedAt, string? baseUpdatedAt)
    {
        // A null base means no timestamp was cached, so there is no conflict. An unparseable value
        // also gives false. Example: server 10:00:01.5 against base 10:00:00 is newer by 1.5 s, so
        // it is a conflict; 10:00:00.8 is not.
        if (baseUpdatedAt == null) return false;
        return DateTimeOffset.TryParse(serverUpdatedAt, out var a) &&
               DateTimeOffset.TryParse(baseUpdatedAt, out var b) && a > b.AddSeconds(1);
    }

    /// <summary>
    /// Returns the body text only on a success status; an error status or any exception gives null,
    /// which replay treats as "server not reachable".
    /// </summary>
    async Task<string?> GetWithAuthAsync(string path, string authorizationHeader)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, _serverUrl + path);
            req.Headers.TryAddWithoutValidation("Authorization", authorizationHeader);
            using var resp = await _http.SendAsync(req);
            return resp.IsSuccessStatusCode ? await resp.Content.ReadAsStringAsync() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Error statuses come back with their body. Only network errors become null, so callers can
    /// tell "keep for later" apart from "server refused"; other exceptions propagate.
    /// </summary>
    async Task<(int Status, string Body)?> SendWithAuthAsync(string method, string path, string body, string authorizationHeader)
    {
        try
        {
            using var req = new HttpRequestMessage(new HttpMethod(method), _serverUrl + path);
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            req.Headers.TryAddWithoutValidation("Authorization", authorizationHeader);
            using var resp = await _http.SendAsync(req);
            return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync());
        }
        catch (Exception ex) when (IsNetworkError(ex)) { return null; }
    }

    static ProxyResponse Json(int status, JsonNode node) => Raw(status, node.ToJsonString());

    /// <summary>
    /// Every local answer is UTF-8 JSON. Statuses outside the four listed get an empty reason
    /// phrase, which is why the 204 in HandleOfflineAdmin is built directly.
    /// </summary>
    static ProxyResponse Raw(int status, string json) => new(
        status,
        status switch { 200 => "OK", 401 => "Unauthorized", 404 => "Not Found", 503 => "Service Unavailable", _ => "" },
        Encoding.UTF8.GetBytes(json),
        "application/json; charset=utf-8");
}
