using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.IdentityModel.JsonWebTokens;
using PasswortSafe.WindowsClient;
using Xunit;

namespace PasswortSafe.Tests.Server;

/// <summary>
/// Der Server als eigener Prozess, wie das README ihn startet (Loopback-Ports, eigener Datenordner). Seine
/// lokale CA wird wie beim Client-Setup als vertrauenswürdig hinterlegt. Beenden und Neustart (gleiche Ports,
/// gleicher Datenordner) spielen "Server weg" und "Server wieder da". Ein Konto, eine Abteilung mit ihm als
/// Mitglied mit Schreibrecht.
/// </summary>
public sealed class LiveServer : IAsyncLifetime
{
    public const string Email = "offline@passcircle.test", Hash = "offline-master-hash";
    /// <summary>
    /// A unique data folder per fixture keeps databases and keys from separate runs apart.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "pc-live-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Both ports are fixed for the fixture's lifetime, so a restart serves the same URL.
    /// </summary>
    readonly int _httpPort = ServerFixture.FreePort(), _httpsPort = ServerFixture.FreePort();
    /// <summary>
    /// Needed before the local CA is trusted: for health polling and for fetching the CA itself.
    /// Certificate errors are ignored here.
    /// </summary>
    readonly HttpClient _raw = new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
    readonly StringBuilder _log = new();
    Process? _proc;
    X509Certificate2? _ca;
    public HttpClient Http = null!;
    public string Jwt = null!, DeviceToken = null!, DeptItems = null!;
    public string Url => $"https://localhost:{_httpsPort}";
    public int HttpPort => _httpPort;

    public async Task InitializeAsync()
    {
        await Start();
        _ca = X509CertificateLoader.LoadCertificate(await _raw.GetByteArrayAsync(Url + "/api/tls-ca"));
        // Added to the current user's root store so the normal HttpClient validates the server.
        // DisposeAsync removes it again.
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser)) { store.Open(OpenFlags.ReadWrite); store.Add(_ca); }
        Http = new HttpClient { BaseAddress = new Uri(Url) };   // Prüfung über den Zertifikatsspeicher wie beim Client
        // 650000 iterations are what the prelogin assertions expect later.
        await Call("POST", "/api/auth/register", new { email = Email, masterPasswordHash = Hash, protectedSymmetricKey = "psk", kdfIterations = 650_000 });
        // rememberHours makes the login return a device token, which the probe-based replay uses.
        var login = await Call("POST", "/api/auth/login", new { email = Email, masterPasswordHash = Hash, rememberHours = 8 });
        (Jwt, DeviceToken) = ((string)login!["token"]!, (string)login["deviceToken"]!);
        var dept = (string)(await Call("POST", "/api/departments", new { name = "Technik" }))!["id"]!;
        // The server's user id is read from the JWT's NameIdentifier claim.
        var userId = new JsonWebToken(Jwt).GetClaim(ClaimTypes.NameIdentifier).Value;
        await Call("POST", $"/api/departments/{dept}/members", new { userId, canWrite = true, encryptedDepartmentKey = "k" });
        DeptItems = $"/api/departments/{dept}/items";
    }

    public Task DisposeAsync()
    {
        // The process is stopped first because it holds the database files that are deleted
        // afterwards.
        Stop();
        if (_ca != null) using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser)) { store.Open(OpenFlags.ReadWrite); store.Remove(_ca); }
        Http?.Dispose();
        _raw.Dispose();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
        return Task.CompletedTask;
    }

    public async Task Start()
    {
        // Starting is idempotent. Tests call Start first so the server is up even if an earlier
        // test stopped it.
        if (_proc is { HasExited: false }) return;
        // Uses the host from DOTNET_HOST_PATH when set, otherwise "dotnet" from PATH.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardError = true,
            Environment = { ["PASSCIRCLE_DATA_DIR"] = Dir },
        };
        foreach (var a in new[] { typeof(Program).Assembly.Location, $"--Server:HttpPort={_httpPort}", $"--Server:HttpsPort={_httpsPort}", "--Logging:LogLevel:Default=Warning" })
            psi.ArgumentList.Add(a);
        _proc = Process.Start(psi)!;
        // Output is collected so a failed start can report it. The handlers are attached before
        // reading begins.
        _proc.OutputDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        _proc.ErrorDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        _proc.BeginOutputReadLine();
        _proc.BeginErrorReadLine();
        // Polls the health endpoint every 200 ms for up to 60 seconds and stops early if the
        // process exits.
        for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until && !_proc.HasExited; await Task.Delay(200))
            try { if ((await _raw.GetAsync(Url + "/api/health")).IsSuccessStatusCode) return; } catch (HttpRequestException) { }
        // The lock guards against output handlers still appending while the message is built.
        lock (_log) throw new InvalidOperationException("Server startet nicht:\n" + _log);
    }

    public void Stop()
    {
        if (_proc is not { HasExited: false }) return;
        // Waiting for exit releases the ports and files before a restart.
        _proc.Kill();
        _proc.WaitForExit();
    }

    public async Task<JsonNode?> Call(string method, string path, object? body = null)
    {
        using var req = new HttpRequestMessage(new HttpMethod(method), path) { Content = body == null ? null : JsonContent.Create(body) };
        if (Jwt != null) req.Headers.Authorization = new("Bearer", Jwt);
        using var res = await Http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        Assert.True(res.IsSuccessStatusCode, $"{method} {path}: {(int)res.StatusCode} {text}");
        // An empty response body yields null instead of a parse error.
        return text.Length > 0 ? JsonNode.Parse(text) : null;
    }

    /// <summary>
    /// Unlike Call, this returns status and body without asserting success.
    /// </summary>
    public async Task<(int, string)> Raw(string path, string? token)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, path);
        if (token != null) req.Headers.Authorization = new("Bearer", token);
        using var res = await Http.SendAsync(req);
        return ((int)res.StatusCode, await res.Content.ReadAsStringAsync());
    }
}

/// <summary>OfflineProxy (wie MainWindow.OnApiRequest ihn ruft) vor dem echten Server.</summary>
public sealed class OfflineProxyServerTests(LiveServer s) : IClassFixture<LiveServer>, IDisposable
{
    readonly List<string> _folders = [];

    public void Dispose()
    {
        foreach (var f in _folders) try { Directory.Delete(f, true); } catch (IOException) { }
    }

    (OfflineProxy, OfflineStore) NewProxy()
    {
        var folder = Path.Combine(Path.GetTempPath(), "pc-proxy-" + Guid.NewGuid().ToString("N"));
        _folders.Add(folder);
        var store = new OfflineStore(folder);
        return (new OfflineProxy(store, s.Url, false), store);
    }

    static async Task<(int Status, string Body)> Via(OfflineProxy p, string method, string path, object? body = null, string? token = null)
    {
        List<KeyValuePair<string, string>> headers = [new("Content-Type", "application/json"), new("Origin", "https://app.passcircle")];
        if (token != null) headers.Add(new("Authorization", "Bearer " + token));
        var r = await p.HandleAsync(method, new Uri("https://app.passcircle" + path), body == null ? null : JsonSerializer.SerializeToUtf8Bytes(body), headers);
        return (r.Status, Encoding.UTF8.GetString(r.Body));
    }

    static object Item(string name) => new { type = 1, name, data = "enc:" + name, folderId = (string?)null, favorite = false };
    static string Id(string body) => (string)JsonNode.Parse(body)!["id"]!;
    /// <summary>
    /// Synchronous so it can serve as Until's condition.
    /// </summary>
    static JsonNode Status(OfflineProxy p) => JsonNode.Parse(Via(p, "GET", "/api/offline/status").Result.Body)!;
    /// <summary>
    /// Compares JSON structurally, so key order and whitespace do not matter.
    /// </summary>
    static bool Same(string? a, string? b) => JsonNode.DeepEquals(JsonNode.Parse(a!), JsonNode.Parse(b!));
    static string[] Names(string list) => JsonNode.Parse(list)!.AsArray().Select(i => (string)i!["name"]!).Order().ToArray();

    static async Task Until(Func<bool> done, string what)
    {
        // Polls every 250 ms and fails after 45 seconds.
        for (var until = DateTime.UtcNow.AddSeconds(45); !done(); await Task.Delay(250))
            Assert.True(DateTime.UtcNow < until, "Zeitüberschreitung: " + what);
    }

    [Fact]
    public async Task Online_PassesAppCallsThroughUnchangedAndFillsTheStore()
    {
        await s.Start();
        await s.Call("POST", "/api/vault/items", Item("bank"));
        await s.Call("POST", s.DeptItems, Item("router"));
        var (proxy, store) = NewProxy();

        var pre = await Via(proxy, "POST", "/api/auth/prelogin", new { email = LiveServer.Email });
        // The prelogin answer passes through byte for byte.
        Assert.Equal((200, """{"kdfIterations":650000}"""), pre);
        var login = await Via(proxy, "POST", "/api/auth/login", new { email = LiveServer.Email, masterPasswordHash = LiveServer.Hash });
        Assert.Equal(200, login.Status);
        var jwt = (string)JsonNode.Parse(login.Body)!["token"]!;
        // A login through the proxy caches the KDF iterations and an offline verifier for the
        // master hash.
        Assert.Equal(650000, store.CachedKdfIterations(LiveServer.Email));
        Assert.NotNull(store.VerifyOfflineLogin(LiveServer.Email, LiveServer.Hash));

        // A null key means department items, which are stored per department id. Splitting
        // "/api/departments/{id}/items" on '/' puts the id at index 3.
        foreach (var (path, key) in new[] { ("/api/vault/items", "vaultItems"), ("/api/departments", "departments"), (s.DeptItems, null),
                     ("/api/branding", "branding"), ("/api/license", "license"), ("/api/auth/registration-status", "regStatus") })
        {
            var direct = await s.Raw(path, s.Jwt);
            Assert.Equal((200, direct.Item2), await Via(proxy, "GET", path, token: jwt));
            Assert.True(Same(direct.Item2, key == null ? store.GetDeptItems(s.DeptItems.Split('/')[3]) : store.GetBody(key)), path);
        }
        Assert.Contains("bank", Names(store.GetBody("vaultItems")!));
        Assert.False(proxy.IsOffline);
    }

    [Fact]
    public async Task Online_ErrorAnswerPassesAndKeepsTheCache_OfflineTokenIsRefused()
    {
        await s.Start();
        var (proxy, store) = NewProxy();
        await Via(proxy, "GET", "/api/vault/items", token: s.Jwt);
        var cached = store.GetBody("vaultItems");
        Assert.NotNull(cached);

        // Ohne Anmeldung antwortet der Server 401: so wird es weitergereicht, der Speicher bleibt.
        var denied = await s.Raw("/api/vault/items", null);
        Assert.Equal(401, denied.Item1);
        // An error answer passes through unchanged and does not overwrite the cached list.
        Assert.Equal(denied, await Via(proxy, "GET", "/api/vault/items"));
        Assert.Equal(cached, store.GetBody("vaultItems"));

        // A token starting with "offline-" is refused with 401 while online and asks for a new
        // login.
        var offlineToken = await Via(proxy, "GET", "/api/vault/items", token: "offline-" + Guid.NewGuid().ToString("N"));
        Assert.Equal(401, offlineToken.Status);
        Assert.Contains("neu anmelden", offlineToken.Body);
        Assert.Equal(cached, store.GetBody("vaultItems"));
        Assert.False(proxy.IsOffline);
    }

    [Fact]
    public async Task ServerStopped_NextRequestGoesOffline_AnswersFromStore_OfflineLogin()
    {
        await s.Start();
        var (proxy, _) = NewProxy();
        var login = await Via(proxy, "POST", "/api/auth/login", new { email = LiveServer.Email, masterPasswordHash = LiveServer.Hash });
        var jwt = (string)JsonNode.Parse(login.Body)!["token"]!;
        var online = await Via(proxy, "GET", "/api/vault/items", token: jwt);
        var switched = new List<bool>();
        // Subscribing after the online call records only the switch to offline.
        proxy.OfflineChanged += switched.Add;

        s.Stop();
        try
        {
            Assert.Equal(online, await Via(proxy, "GET", "/api/vault/items", token: jwt));
            // The failed request must raise exactly one switch to offline.
            Assert.Equal([true], switched);
            Assert.True((bool)Status(proxy)["offline"]!);

            // Prelogin is answered from the cached iterations while offline.
            Assert.Equal((200, """{"kdfIterations":650000}"""), await Via(proxy, "POST", "/api/auth/prelogin", new { email = LiveServer.Email }));
            var off = await Via(proxy, "POST", "/api/auth/login", new { email = LiveServer.Email, masterPasswordHash = LiveServer.Hash });
            Assert.Equal(200, off.Status);
            var answer = JsonNode.Parse(off.Body)!;
            Assert.StartsWith("offline-", (string)answer["token"]!);
            Assert.Equal(650000, (int)answer["kdfIterations"]!);
            // A wrong hash must fail the offline login.
            Assert.Equal(401, (await Via(proxy, "POST", "/api/auth/login", new { email = LiveServer.Email, masterPasswordHash = "falsch" })).Status);
        }
        finally { await s.Start(); }
    }

    [Fact]
    public async Task ServerBack_QueueReplays_ByProbeTokenExchangeAndByRequestWithRealToken()
    {
        await s.Start();
        var x = (string)(await s.Call("POST", "/api/vault/items", Item("x")))!["id"]!;
        var y = (string)(await s.Call("POST", "/api/vault/items", Item("y")))!["id"]!;
        var z = (string)(await s.Call("POST", "/api/vault/items", Item("z")))!["id"]!;
        var dy = (string)(await s.Call("POST", s.DeptItems, Item("dy")))!["id"]!;
        // a: persönlicher Tresor, nachgespielt vom Probe-Takt über den Geräte-Token; b: Abteilung, nachgespielt
        // von der nächsten Anfrage mit echtem Token.
        var (a, storeA) = NewProxy();
        // Only proxy a can replay through the device token. Proxy b must wait for a request that
        // carries a real token.
        a.DeviceTokenProvider = () => s.DeviceToken;
        var (b, storeB) = NewProxy();
        await Via(a, "GET", "/api/vault/items", token: s.Jwt);
        await Via(b, "GET", s.DeptItems, token: s.Jwt);
        await Task.Delay(1100);   // x und z ändern sich auf dem Server nach dem Stand im Offline-Speicher
        await s.Call("PUT", $"/api/vault/items/{x}", Item("x-server"));
        await s.Call("PUT", $"/api/vault/items/{z}", Item("z-server"));
        s.Stop();

        var p = Id((await Via(a, "POST", "/api/vault/items", Item("p"), s.Jwt)).Body);
        Assert.Equal(200, (await Via(a, "PUT", $"/api/vault/items/{p}", Item("p-neu"), s.Jwt)).Status);
        var q = Id((await Via(a, "POST", "/api/vault/items", Item("q"), s.Jwt)).Body);
        Assert.Equal((200, """{"trashed":2}"""), await Via(a, "POST", "/api/vault/items/trash", new { ids = new[] { q, y } }, s.Jwt));
        Assert.Equal(200, (await Via(a, "PUT", $"/api/vault/items/{x}", Item("x-offline"), s.Jwt)).Status);
        foreach (var edit in new[] { "z-offline", "z-offline-2" })   // zweite Änderung: dieselbe Basis wie die erste
            Assert.Equal(200, (await Via(a, "PUT", $"/api/vault/items/{z}", Item(edit), s.Jwt)).Status);
        var d = Id((await Via(b, "POST", s.DeptItems, Item("d"), s.Jwt)).Body);
        Assert.Equal(200, (await Via(b, "PUT", $"{s.DeptItems}/{d}", Item("d-neu"), s.Jwt)).Status);
        Assert.Equal((200, """{"trashed":1}"""), await Via(b, "POST", s.DeptItems + "/trash", new { ids = new[] { dy } }, s.Jwt));
        // Proxy a queued 7 operations (create p, update p, create q, one trash call for q and y,
        // update x, two updates of z). Proxy b queued 3 (create d, update d, trash).
        Assert.Equal((7, 3), ((int)Status(a)["queued"]!, (int)Status(b)["queued"]!));

        await s.Start();
        await Until(() => (int)Status(a)["queued"]! == 0, "Probe-Takt mit Geräte-Token spielt nach");
        await Until(() => !b.IsOffline, "Probe-Takt schaltet online");
        // The probe switches b online, but without a device token its queue stays at 3.
        Assert.Equal(3, (int)Status(b)["queued"]!);
        // Any request with a real token starts b's replay.
        await Via(b, "GET", "/api/branding", token: s.Jwt);
        await Until(() => (int)Status(b)["queued"]! == 0, "Anfrage mit echtem Token spielt nach");

        var vault = (await s.Raw("/api/vault/items", s.Jwt)).Item2;
        Assert.Contains("p-neu", Names(vault));
        // The offline-created item must carry a server id, not its temporary one.
        Assert.DoesNotContain(JsonNode.Parse(vault)!.AsArray(), i => (string)i!["id"]! == p);   // Server-ID statt der temporären
        // q was created and trashed offline, so it must not appear on the server.
        Assert.DoesNotContain("q", Names(vault));
        Assert.DoesNotContain("y", Names(vault));
        // Server edits made after the cached state win, and the offline edits become conflicts.
        Assert.Contains("x-server", Names(vault));
        Assert.Contains("z-server", Names(vault));
        var conflicts = JsonNode.Parse((await Via(a, "GET", "/api/offline/conflicts")).Body)!.AsArray();
        // Each queued update conflicts on its own, so z appears twice.
        Assert.Equal([("update", x), ("update", z), ("update", z)], conflicts.Select(c => ((string)c!["op"]!, (string)c["itemId"]!)));
        await Until(() => Same(vault, storeA.GetBody("vaultItems")), "frische persönliche Liste im Speicher");

        var dept = (await s.Raw(s.DeptItems, s.Jwt)).Item2;
        Assert.Contains("d-neu", Names(dept));
        Assert.DoesNotContain("d", Names(dept));
        Assert.DoesNotContain("dy", Names(dept));
        Assert.Equal(0, (int)Status(b)["conflicts"]!);
        await Until(() => Same(dept, storeB.GetDeptItems(s.DeptItems.Split('/')[3])), "frische Abteilungsliste im Speicher");
    }

    [Fact]
    public async Task ClientDownload_UpdatePathAndMailLinkReachTheServer()
    {
        await s.Start();
        Directory.CreateDirectory(Path.Combine(s.Dir, "updates"));
        var setup = Encoding.ASCII.GetBytes("MZ setup 1.2.3");
        // The download endpoint serves this setup file from the data folder's "updates" directory.
        await File.WriteAllBytesAsync(Path.Combine(s.Dir, "updates", "PassCircle-Setup-1.2.3.exe"), setup);
        using var http = new HttpClient();   // Systemprüfung des Zertifikats, wie MainWindow.DownloadAndRunUpdateAsync
        Assert.Equal(setup, await http.GetByteArrayAsync(s.Url.TrimEnd('/') + "/api/update/client/download"));
        // AdService: url endet auf "/" (https://host:port/).
        Assert.Equal(setup, await http.GetByteArrayAsync(s.Url + "/" + "api/update/client/download?platform=win"));
    }

    [Fact]
    public async Task HttpSettings_SavedPortAndDisabled_TakeEffectAtRestart()
    {
        await s.Start();
        // A TCP connect succeeds only if something is listening on the port.
        static bool Listens(int port) { try { using var c = new System.Net.Sockets.TcpClient("127.0.0.1", port); return true; } catch (System.Net.Sockets.SocketException) { return false; } }
        Assert.Equal(s.HttpPort, (int)(await s.Call("GET", "/api/admin/http-config"))!["port"]!);   // nichts gespeichert: der Port der Konfiguration
        var port = ServerFixture.FreePort();
        // The saved port takes effect only after the restart.
        await s.Call("POST", $"/api/admin/http-config?port={port}");
        s.Stop();
        await s.Start();
        // After the restart the saved port is listening and the configured port is not.
        Assert.Equal((true, false), (Listens(port), Listens(s.HttpPort)));
        await s.Call("POST", "/api/admin/http-disabled", new { disabled = true });
        s.Stop();
        await s.Start();
        // With HTTP disabled, nothing listens on the saved port after a restart. Other tests in
        // this class use only the HTTPS URL.
        Assert.False(Listens(port));
    }
}
