/*
 * Hosts the web app in a WebView2 window and connects it to the local machine. On load it picks a
 * server address from the profile or installer file, asking the user only when neither holds a
 * valid one, and then starts WebView2. When a bundled wwwroot/index.html exists, it serves those
 * files under a virtual host and sends /api/ requests through an OfflineProxy backed by an
 * OfflineStore. Scripts injected into every document pass native flags and, after optional Windows
 * Hello verification, a DPAPI-protected unlock payload. Page messages and a per-user named pipe
 * let the page and other local processes exchange session data, cache extracts and open-entry
 * commands.
 */
using System.Net;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;

namespace PasswortSafe.WindowsClient;

public partial class MainWindow : Window
{
    private const string AppHostName = "app.passcircle";
    /// <summary>
    /// Assigned in OnLoaded before any resource handler is registered; every response built in
    /// ServeStatic and HandleApiRequestAsync is created from it.
    /// </summary>
    private CoreWebView2Environment _env = null!;
    /// <summary>
    /// Stays null when no bundled wwwroot/index.html exists. ChangeServerAddressInteractive uses
    /// null to decide whether to navigate to the server directly or to the virtual host.
    /// </summary>
    private OfflineProxy? _proxy;
    /// <summary>
    /// Set on every successful start, whether or not the app runs offline-capable.
    /// BuildVaultCacheResponse reads it from the pipe thread.
    /// </summary>
    private OfflineStore? _offlineStore;
    // Statusmeldungen der Diagnose.
    private static readonly string? _dbgFile =
        Environment.GetEnvironmentVariable("PASSCIRCLE_SHELL_DEBUG");
    /// <summary>
    /// Writes a timestamped line only when the debug variable names a file. Any I/O error is
    /// swallowed so diagnostics never interrupt the caller.
    /// </summary>
    private static void Dbg(string msg)
    {
        try
        {
            if (_dbgFile != null)
                File.AppendAllText(_dbgFile, DateTime.Now.ToString("HH:mm:ss.fff ") + msg + Environment.NewLine);
        }
        catch { }
    }

    // Verbindung prüfen – mit Zertifikatsprüfung AUS: ein selbstsigniertes Firmenzertifikat
    // gilt sonst als „Server nicht erreichbar“, obwohl WebView2 die Seite anzeigt.
    private static readonly HttpClient _probe = new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = static (_, _, _, _) => true
    })
    { Timeout = TimeSpan.FromSeconds(3) };

    /// <summary>
    /// Set when the error page replaces a failed navigation. It is cleared by any successful
    /// navigation or an address change; while set, further failures don't reload the error page.
    /// </summary>
    private bool _errorShown;
    /// <summary>
    /// Raw session JSON string from the page's "session" message; empty means no active session. It
    /// is volatile because the UI thread writes it while the pipe loop and the proxy's token
    /// provider read it on other threads.
    /// </summary>
    private volatile string _sessionPayload = "";

    public MainWindow()
    {
        InitializeComponent();
        // All WebView2 setup waits for Loaded, so the Web control exists before
        // EnsureCoreWebView2Async is called.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Runs as an async void event handler. Address resolution happens before the try block, so
    /// only WebView2 setup failures lead to the runtime message box.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Ohne gespeicherte Adresse: einmal danach fragen, danach fest im Profil speichern.
        var serverUrl = await ResolveReachableServerUrlAsync();
        // Blank only when no stored address is valid and the user cancels the prompt; the app then
        // exits without showing a browser.
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            Application.Current.Shutdown();
            return;
        }

        try
        {
            // The user data folder lives in the local profile, so the WebView2 state persists
            // across starts and updates of the install folder.
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PassCircle", "WebView2");
            Directory.CreateDirectory(userData);
            _env = await CoreWebView2Environment.CreateAsync(null, userData);
            await Web.EnsureCoreWebView2Async(_env);

            // Diagnose (nur mit Variable PASSCIRCLE_SHELL_DEBUG aktiv).
            Closed += (_, _) => Dbg("MainWindow geschlossen");
            Application.Current.Exit += (_, a) => Dbg("App-Exit Code=" + a.ApplicationExitCode);
            Web.CoreWebView2.ProcessFailed +=
                (_, pf) => Dbg($"WebView2-Prozessfehler: {pf.ProcessFailedKind} {pf.Reason}");

            // Offline-Fähigkeit: App-Dateien + API-Vermittler vorhanden.
            var wwwDir = Path.Combine(AppContext.BaseDirectory, "wwwroot");
            // Whether local app files exist decides the whole mode: local serving plus proxy, or
            // navigating straight to the server.
            var offlineCapable = File.Exists(Path.Combine(wwwDir, "index.html"));
            // Probes the server a second time. If ResolveReachableServerUrlAsync fell back to a
            // stored address it could not reach, this is false again, so an offline-capable client
            // starts offline.
            var startOffline = offlineCapable &&
                               !await IsReachableAsync(serverUrl); // Server nicht erreichbar
            _offlineStore = new OfflineStore();
            if (offlineCapable)
            {
                _proxy = new OfflineProxy(_offlineStore, serverUrl, startOffline)
                {
                    // Gerätetoken der angemeldeten Sitzung => Offline-Cache im geteilten Bereich.
                    DeviceTokenProvider = () => ExtractDeviceToken(_sessionPayload)
                };
                // OfflineChanged may fire off the UI thread, so the script call is marshalled
                // through the Dispatcher. For example, offline=true sets window.pcOffline=true and
                // raises a 'pc-offline' event whose detail is true.
                _proxy.OfflineChanged += offline => Dispatcher.InvokeAsync(() =>
                {
                    var v = offline ? "true" : "false";
                    Web.CoreWebView2.ExecuteScriptAsync(
                        $"window.pcOffline={v};window.dispatchEvent(new CustomEvent('pc-offline',{{detail:{v}}}));");
                });
                // Only the virtual host is filtered; in that mode requests to the real server
                // address are not intercepted here.
                Web.CoreWebView2.AddWebResourceRequestedFilter(
                    $"https://{AppHostName}/*", CoreWebView2WebResourceContext.All,
                    CoreWebView2WebResourceRequestSourceKinds.All);
                Web.CoreWebView2.WebResourceRequested += OnApiRequest;
            }

            Web.CoreWebView2.NavigationCompleted += (_, ev) =>
            {
                Dbg($"NavigationCompleted: ok={ev.IsSuccess} status={ev.WebErrorStatus}");
                if (ev.IsSuccess) { _errorShown = false; return; }
                // With local app files, the locally served start page stays visible instead of the
                // error page.
                if (_errorShown || offlineCapable) return; // offline gibt es die lokale Startseite
                _errorShown = true;
                // Re-reads the stored address rather than using serverUrl, so the page names the
                // address currently saved; it falls back to an empty string when none is valid.
                Web.CoreWebView2.NavigateToString(ServerErrorHtml(ResolveServerUrl() ?? ""));
            };

            // Built once per start, so a Windows Hello prompt (if enrolled) appears before the
            // first navigation. Enrolment changes take effect on the next start.
            var unlockInit = await BuildUnlockInjectionAsync(serverUrl);
            // The script runs at creation of every document, including the error page, so each
            // page sees the native flags, the version and the start-up offline state.
            await Web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                $"window.pcNative=true;window.pcClientVersion='{ClientVersion()}';window.pcCanWindowsUnlock=true;" +
                $"window.pcOffline={(startOffline ? "true" : "false")};{unlockInit}");
            // Plain-string commands are matched first; any other message starting with '{' goes to
            // the JSON bridge. Anything else is ignored, and a non-string message makes
            // TryGetWebMessageAsString throw into the catch.
            Web.CoreWebView2.WebMessageReceived += async (_, args) =>
            {
                try
                {
                    var msg = args.TryGetWebMessageAsString();
                    if (msg == "pc-update")
                    {
                        // Prefers the currently stored address, so an update after an address
                        // change is downloaded from the new server.
                        await DownloadAndRunUpdateAsync(ResolveServerUrl() ?? serverUrl);   // nach „Server-Adresse ändern“ die neue
                        return;
                    }
                    if (msg == "pc-change-server")
                    {
                        ChangeServerAddressInteractive();
                        return;
                    }
                    if (msg.StartsWith("{"))
                        HandleJsonBridge(msg);
                }
                catch { /* defekte Nachrichten ignorieren */ }
            };
            // Started after the message handlers, so the pipe can serve session data as soon as
            // the page posts it.
            StartSessionBridge();

            // Every new-window request is suppressed. Only http and https targets are handed to
            // the default browser through the shell; other schemes are dropped.
            Web.CoreWebView2.NewWindowRequested += (_, args) =>
            {
                args.Handled = true;
                try
                {
                    var target = args.Uri;
                    if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                        target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
                }
                catch { }
            };

            // The virtual host root resolves to index.html via ServeStatic.
            Web.CoreWebView2.Navigate(offlineCapable ? $"https://{AppHostName}/" : serverUrl);
        }
        catch (Exception ex)
        {
            // Any setup failure (runtime missing, folder creation, script injection) ends here
            // with a message and application shutdown.
            MessageBox.Show(
                "Die Anzeige-Komponente (WebView2) konnte nicht gestartet werden.\n\n" + ex.Message +
                "\n\nBitte installieren Sie die \"Microsoft Edge WebView2 Runtime\":\n" +
                "https://developer.microsoft.com/microsoft-edge/webview2/",
                "PassCircle", MessageBoxButton.OK, MessageBoxImage.Error);
            Application.Current.Shutdown();
        }
    }

    // ---------------------------------------------------------------
    // Offline: App-Dateien lokal aus dem Installationsordner bedienen.
    // ---------------------------------------------------------------
    private void OnApiRequest(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Handles every request to the virtual host. Static files are answered synchronously,
        // while API calls use a deferral because their answer arrives asynchronously.
        try
        {
            var url = new Uri(e.Request.Uri);
            Dbg($"WebResourceRequested: {e.Request.Method} {url.AbsolutePath} ctx={e.ResourceContext}");

            // Everything outside /api/ counts as an app file, including client-side routes.
            if (!url.AbsolutePath.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
            {
                ServeStatic(e, url.AbsolutePath);
                return;
            }

            // API-Anfrage asynchron über den lokalen Vermittler beantworten.
            var deferral = e.GetDeferral();
            // The task is discarded on purpose: HandleApiRequestAsync catches its own errors and
            // always completes the deferral.
            _ = HandleApiRequestAsync(e, deferral);
        }
        catch (Exception ex)
        {
            Dbg("  !! OnApiRequest: " + ex.Message);
        }
    }

    private void ServeStatic(CoreWebView2WebResourceRequestedEventArgs e, string path)
    {
        // Resolves a URL path under wwwroot. For example, "/" and extension-less routes such as
        // "/vault/items" both yield index.html, while "/assets/app.js" maps to
        // wwwroot\assets\app.js.
        var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "wwwroot"));
        var rel = Uri.UnescapeDataString(path).TrimStart('/');
        var full = string.IsNullOrEmpty(rel) || !Path.HasExtension(rel)
            ? Path.Combine(root, "index.html")
            : Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));

        // A path that resolves outside the wwwroot folder, or a missing file, gets a plain-text
        // 404 rather than an exception.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
        {
            e.Response = _env.CreateWebResourceResponse(
                new MemoryStream(Encoding.UTF8.GetBytes("Nicht gefunden.")),
                404, "Not Found", "Content-Type: text/plain");
            return;
        }

        e.Response = _env.CreateWebResourceResponse(
            new MemoryStream(File.ReadAllBytes(full)), 200, "OK",
            "Content-Type: " + MimeType(full));
    }

    /// <summary>
    /// The extension is lower-cased before matching, so "App.JS" still gets the JavaScript type;
    /// unknown extensions fall back to application/octet-stream.
    /// </summary>
    private static string MimeType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".wasm" => "application/wasm",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".ico" => "image/x-icon",
        ".woff2" => "font/woff2",
        ".woff" => "font/woff",
        ".webmanifest" => "application/manifest+json",
        ".txt" or ".map" => "text/plain; charset=utf-8",
        _ => "application/octet-stream"
    };

    /// API-Anfrage an den lokalen Vermittler weiterleiten.
    private async Task HandleApiRequestAsync(
        CoreWebView2WebResourceRequestedEventArgs e, CoreWebView2Deferral deferral)
    {
        try
        {
            // The body and headers are copied out of the WebView2 request on the calling thread,
            // before the work moves to the thread pool.
            var request = e.Request;
            var url = new Uri(request.Uri);
            byte[]? body = null;
            if (request.Content != null)
            {
                using var ms = new MemoryStream();
                request.Content.CopyTo(ms);
                body = ms.ToArray();
            }
            var headers = request.Headers.Select(h => new KeyValuePair<string, string>(h.Key, h.Value)).ToList();
            var method = request.Method;
            Dbg("  api> " + method + " " + url.AbsolutePath);
            // The proxy runs on the thread pool. Because this method starts synchronously from the
            // UI-thread event, the continuation resumes on the UI thread, where the response is
            // set; the log line records this with CheckAccess.
            var result = await Task.Run(() => _proxy!.HandleAsync(method, url, body, headers));
            Dbg($"  api< {result.Status} {url.AbsolutePath} ui={Dispatcher.CheckAccess()}");
            e.Response = _env.CreateWebResourceResponse(
                new MemoryStream(result.Body), result.Status, result.Reason,
                "Content-Type: " + result.ContentType);
            Dbg("  api= Antwort gesetzt " + url.AbsolutePath);
        }
        catch
        {
            // Any proxy or read failure becomes a JSON 500 for the page. This inner try covers the
            // case where creating even that response fails.
            try
            {
                e.Response = _env.CreateWebResourceResponse(
                    new MemoryStream(Encoding.UTF8.GetBytes("{\"message\":\"Interner Fehler im Client-Vermittler.\"}")),
                    500, "Internal Server Error", "Content-Type: application/json");
            }
            catch { }
        }
        finally { deferral.Complete(); }
    }

    /// <summary>
    /// Called on each provider invocation, so the token follows the current session. It returns
    /// null for an empty payload, invalid JSON, a missing property or a non-string value.
    /// </summary>
    private static string? ExtractDeviceToken(string sessionPayload)
    {
        try
        {
            if (string.IsNullOrEmpty(sessionPayload)) return null;
            using var doc = JsonDocument.Parse(sessionPayload);
            return doc.RootElement.TryGetProperty("deviceToken", out var t) ? t.GetString() : null;
        }
        catch { return null; }
    }

    // ---------------------------------------------------------------
    // Windows Hello: DPAPI-geschützter Schnellzugriff.
    // ---------------------------------------------------------------
    private static string UnlockFile()
    {
        // Recreates the profile folder on each call, so callers can write the file without
        // checking the folder first.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PassCircle");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "unlock.dat");
    }

    /// <summary>
    /// Returns a JavaScript snippet. Without a readable, decryptable file it only reports the
    /// unlock as not configured; otherwise it reports it as configured and, unless Hello
    /// verification fails, also exposes the payload.
    /// </summary>
    private async Task<string> BuildUnlockInjectionAsync(string serverUrl)
    {
        try
        {
            var path = UnlockFile();
            if (!File.Exists(path))
                return "window.pcUnlockConfigured=false;";
            var protectedBytes = await File.ReadAllBytesAsync(path);
            // DPAPI with CurrentUser scope: only the same Windows account can decrypt the file
            // written by HandleUnlockMessage.
            var jsonBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(jsonBytes));
            // Reads the envelope written by HandleUnlockMessage. A missing "hello" means false,
            // while a non-boolean value throws and ends in the not-configured result.
            var hello = doc.RootElement.TryGetProperty("hello", out var h) && h.GetBoolean();
            var payload = doc.RootElement.GetProperty("payload").GetString() ?? "";
            var js = "window.pcUnlockConfigured=true;";
            // Ist Windows Hello aktiv, wird der Schlüssel nur nach
            // erfolgreicher Bestätigung an den Browser übergeben.
            if (hello && !await VerifyWindowsHelloAsync())
                return js;
            // Das Skript läuft in jedem Dokument des Fensters: den Schlüssel erhält nur die App selbst
            // (lokal oder vom Server), keine Seite einer anderen Herkunft.
            var origins = JsonSerializer.Serialize(new[] { $"https://{AppHostName}", new Uri(serverUrl).GetLeftPart(UriPartial.Authority) });
            // The payload is serialized as a JSON string literal so quotes and backslashes are
            // escaped in the script. An invalid serverUrl makes new Uri throw and ends in the
            // catch.
            return js + $"if({origins}.includes(location.origin))window.pcUnlockData=" + JsonSerializer.Serialize(payload) + ";";
        }
        catch
        {
            return "window.pcUnlockConfigured=false;";
        }
    }

    /// <summary>
    /// "enroll-unlock" encrypts an envelope {hello, payload} for the current user and overwrites
    /// unlock.dat; "disable-unlock" deletes it. Other types and messages without the required
    /// fields leave the file unchanged.
    /// </summary>
    private static void HandleUnlockMessage(string msg)
    {
        try
        {
            using var doc = JsonDocument.Parse(msg);
            var type = doc.RootElement.GetProperty("type").GetString();
            if (type == "enroll-unlock")
            {
                var data = doc.RootElement.GetProperty("data").GetString() ?? "";
                var hello = doc.RootElement.TryGetProperty("hello", out var hv) && hv.GetBoolean();
                // The property names hello and payload must stay as they are, because
                // BuildUnlockInjectionAsync reads exactly these.
                var envelope = JsonSerializer.Serialize(new { hello, payload = data });
                var plain = Encoding.UTF8.GetBytes(envelope);
                var protectedBytes = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(UnlockFile(), protectedBytes);
            }
            else if (type == "disable-unlock")
            {
                var path = UnlockFile();
                if (File.Exists(path)) File.Delete(path);
            }
        }
        catch { /* defekte Nachrichten ignorieren */ }
    }

    // ---------------------------------------------------------------
    // Native Anschlüsse.
    //   Named Pipe „PassCircle.NativeBridge.<Benutzer>“: liefert die
    //   aktuelle Sitzung oder den Ordnerauszug, öffnet Einträge.
    // ---------------------------------------------------------------
    private static string SessionPipeName()
        => "PassCircle.NativeBridge." + (WindowsIdentity.GetCurrent().User?.Value ?? "default");

    /// <summary>
    /// The type is parsed once here and the message is parsed again per branch. Invalid JSON leaves
    /// type null and falls through to HandleUnlockMessage, which ignores it.
    /// </summary>
    private void HandleJsonBridge(string msg)
    {
        string? type = null;
        try
        {
            using var doc = JsonDocument.Parse(msg);
            type = doc.RootElement.GetProperty("type").GetString();
        }
        catch { }

        if (type == "session")
        {
            try
            {
                using var doc = JsonDocument.Parse(msg);
                // Stores the page's session as a raw string; the pipe returns it as-is and
                // ExtractDeviceToken parses it on demand.
                _sessionPayload = doc.RootElement.GetProperty("data").GetString() ?? "";
            }
            catch { }
        }
        else if (type == "session-clear")
        {
            _sessionPayload = "";
        }
        else
            HandleUnlockMessage(msg);
    }

    /// <summary>
    /// Serves one client per loop iteration for the whole process lifetime. Each client sends one
    /// JSON line {"cmd":..., "id":...} and receives exactly one JSON line back.
    /// </summary>
    private void StartSessionBridge()
    {
        SecurityIdentifier sid;
        // Without a user SID neither the pipe name nor the ACL can be built, so the bridge is not
        // started.
        try { sid = WindowsIdentity.GetCurrent().User!; }
        catch { return; }
        var name = SessionPipeName();

        _ = Task.Run(async () =>
        {
            while (true) // läuft über die gesamte Programmdauer
            {
                try
                {
                    // The ACL gets a single allow rule for the current user's SID.
                    // CreateNewInstance is part of it because every iteration creates a new pipe
                    // instance.
                    var security = new PipeSecurity();
                    security.AddAccessRule(new PipeAccessRule(
                        sid,
                        PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.CreateNewInstance |
                        PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                        PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
                        PipeAccessRights.ReadPermissions,
                        AccessControlType.Allow));

                    // A fresh server instance per connection, disposed at the end of the iteration
                    // before the next one is created.
                    using var server = NamedPipeServerStreamAcl.Create(
                        name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
                    await server.WaitForConnectionAsync();
                    using var reader = new StreamReader(server, Encoding.UTF8, false, 4096, leaveOpen: true);
                    using var writer = new StreamWriter(server, new UTF8Encoding(false))
                    { AutoFlush = true };
                    var line = await reader.ReadLineAsync();

                    string? cmd = null, entryId = null;
                    try
                    {
                        // An empty or missing line parses as "{}", which leads to the default
                        // session reply.
                        using var doc = JsonDocument.Parse(line ?? "{}");
                        if (doc.RootElement.TryGetProperty("cmd", out var c)) cmd = c.GetString();
                        if (doc.RootElement.TryGetProperty("id", out var i)) entryId = i.GetString();
                    }
                    catch { }

                    string reply;
                    // open-entry needs a non-empty id; without one the request falls through to
                    // the session reply.
                    if (cmd == "open-entry" && !string.IsNullOrEmpty(entryId))
                    {
                        OpenEntryInClient(entryId);
                        reply = "{\"ok\":true}";
                    }
                    else if (cmd == "get-vault-cache")
                    {
                        reply = BuildVaultCacheResponse();
                    }
                    else
                    {
                        // Also the reply for unknown or malformed commands: the current session
                        // JSON, or "{}" when no session exists.
                        var payload = _sessionPayload;
                        reply = string.IsNullOrEmpty(payload) ? "{}" : payload;
                    }
                    await writer.WriteLineAsync(reply);
                    // Waits until the client has read the reply before disposal closes the pipe;
                    // errors here are ignored.
                    try { server.WaitForPipeDrain(); } catch { }
                }
                catch
                {
                    // After any failure the loop pauses 300 ms before building the next instance,
                    // so a persistent error does not spin.
                    await Task.Delay(300);
                }
            }
        });
    }

    /// Ordnerauszug aus dem Offline-Cache als JSON.
    private string BuildVaultCacheResponse()
    {
        // Runs on the pipe thread. Without a session it answers {"error":"locked"}; otherwise it
        // returns offline state, vault items, departments and department items from the store.
        // Bodies missing from the store become empty arrays, and any parse error yields
        // cache-failed.
        try
        {
            if (string.IsNullOrEmpty(_sessionPayload)) return "{\"error\":\"locked\"}";
            var store = _offlineStore;
            if (store == null) return "{\"error\":\"no-cache\"}";
            return new JsonObject
            {
                ["offline"] = _proxy?.IsOffline ?? false,
                ["vaultItems"] = JsonNode.Parse(store.GetBody("vaultItems") ?? "[]"),
                ["departments"] = JsonNode.Parse(store.GetBody("departments") ?? "[]"),
                ["deptItems"] = store.GetAllDeptItems()
            }.ToJsonString();
        }
        catch { return "{\"error\":\"cache-failed\"}"; }
    }

    /// Eintrag im Client öffnen: Fenster nach vorn holen.
    private void OpenEntryInClient(string id)
    {
        // Invoke blocks the pipe thread until the UI work is done, so the {"ok":true} reply is
        // sent only afterwards.
        try
        {
            Dispatcher.Invoke(() =>
            {
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Activate();
                // Setting Topmost on and straight off again brings the window to the front without
                // leaving it pinned.
                Topmost = true;
                Topmost = false;
                // The id is serialized as a JS string literal; the call only happens if the page
                // defines window.pcOpenEntry.
                var arg = JsonSerializer.Serialize(id);
                Web.CoreWebView2?.ExecuteScriptAsync("window.pcOpenEntry && window.pcOpenEntry(" + arg + ")");
            });
        }
        catch { }
    }

    /// <summary>
    /// Returns true only when the verifier is available and the user's check yields Verified. Any
    /// other outcome, including an exception, keeps the unlock data back.
    /// </summary>
    private static async Task<bool> VerifyWindowsHelloAsync()
    {
        try
        {
            // Richtlinie prüfen, dann die Nutzereingabe anfordern; liefert der
            // System-Dialog ein anderes Ergebnis, bleibt der Schlüssel versperrt.
            var availability = await Windows.Security.Credentials.UI.UserConsentVerifier.CheckAvailabilityAsync();
            if (availability != Windows.Security.Credentials.UI.UserConsentVerifierAvailability.Available)
                return false;
            var result = await Windows.Security.Credentials.UI.UserConsentVerifier
                .RequestVerificationAsync("PassCircle entsperren");
            return result == Windows.Security.Credentials.UI.UserConsentVerificationResult.Verified;
        }
        catch
        {
            return false;
        }
    }

    private static string ClientVersion()
    {
        var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return v != null ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";
    }

    private async Task DownloadAndRunUpdateAsync(string serverUrl)
    {
        try
        {
            // The trailing slash is trimmed so both the download path and the setup argument are
            // built without a double slash.
            var baseUrl = serverUrl.TrimEnd('/');
            // A fixed file name in the temp folder; each update overwrites the previous download.
            var target = Path.Combine(Path.GetTempPath(), "PassCircle-Update-Setup.exe");
            // Das Setup wird selbst geladen; das Server-Zertifikat wird dabei von der
            // Zertifikatsprüfung des Systems bestätigt, die Authenticode-Signatur des Setups von
            // WinVerifyTrust, bevor das Setup gestartet wird.
            using (var handler = new HttpClientHandler())
            using (var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) })
            {
                var setupBytes = await http.GetByteArrayAsync(baseUrl + "/api/update/client/download");
                await File.WriteAllBytesAsync(target, setupBytes);
                // A download that fails the Authenticode check is deleted and reported through the
                // message box below, and no process is started.
                if (!HasValidSignature(target))
                {
                    File.Delete(target);
                    throw new InvalidDataException("Das Setup ist nicht gültig signiert und wird nicht gestartet.");
                }
                // The setup receives the current server address and the client exits right after,
                // so the running files can be replaced.
                Process.Start(new ProcessStartInfo(target)
                {
                    UseShellExecute = true,
                    Arguments = "/SERVERURL=\"" + baseUrl + "\""
                });
                Application.Current.Shutdown();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Das Update konnte nicht geladen werden.\n\n" + ex.Message +
                "\n\nBitte später erneut versuchen oder das Setup manuell vom Administrator beziehen.",
                "PassCircle – Update", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // Authenticode-Prüfung ohne Dialog (WINTRUST_ACTION_GENERIC_VERIFY_V2); 0 = vertrauenswürdig signiert.
    private static bool HasValidSignature(string file)
    {
        // The file-info struct has to live in unmanaged memory because WinTrustData refers to it
        // only by pointer.
        var pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = file }, pFile, false);
            var data = new WinTrustData { cbStruct = (uint)Marshal.SizeOf<WinTrustData>(), dwUIChoice = 2, dwUnionChoice = 1, pFile = pFile };
            return WinVerifyTrust(IntPtr.Zero, new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), ref data) == 0;
        }
        finally
        {
            // Frees the marshalled path string inside the struct before the block itself is
            // released.
            Marshal.DestroyStructure<WinTrustFileInfo>(pFile);
            Marshal.FreeHGlobal(pFile);
        }
    }

    /// <summary>
    /// LPStruct passes the action Guid by pointer, as the native signature expects.
    /// </summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

    /// <summary>
    /// Field order and CharSet mirror the native struct; cbStruct is set from the marshalled size
    /// before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile, pgKnownSubject;
    }

    /// <summary>
    /// Sequential layout mirrors the native struct. Only cbStruct, dwUIChoice, dwUnionChoice and
    /// pFile are set; the remaining fields stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData, pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData, pwszURLReference;
        public uint dwProvFlags, dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// Erste gültige gespeicherte Adresse: zuerst die vom Anwender im Profil gespeicherte,
    /// danach die vom Installer geschriebene.
    private static string? ResolveServerUrl()
    {
        // An invalid profile file does not block the installer file; null results only when
        // neither holds a valid http(s) address.
        foreach (var path in ConfigPaths())
        {
            if (!File.Exists(path)) continue;
            var url = File.ReadAllText(path).Trim();
            if (IsValidUrl(url)) return url;
        }
        return null;
    }

    private static async Task<bool> IsReachableAsync(string url)
    {
        try
        {
            using var response = await _probe.GetAsync(url.TrimEnd('/') + "/api/health");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// EINE erreichbare Adresse liefern: Profil-Adresse wählen, ist sie nicht erreichbar,
    /// die des Installers probieren; die erreichbare wird als neue Profil-Adresse gemerkt.
    /// Nur sonst nachfragen.
    private async Task<string?> ResolveReachableServerUrlAsync()
    {
        // Index 0 is the profile file and index 1 the installer file, in the order ConfigPaths
        // yields them.
        var paths = ConfigPaths().ToList();
        var userUrl = ReadValidUrl(paths.ElementAtOrDefault(0));
        var installUrl = ReadValidUrl(paths.ElementAtOrDefault(1));
        var candidates = new List<string>();
        if (userUrl != null) candidates.Add(userUrl);
        // Skips the installer address when it equals the profile one, so the same server is not
        // probed twice.
        if (installUrl != null && installUrl != userUrl) candidates.Add(installUrl);

        foreach (var url in candidates)
        {
            if (await IsReachableAsync(url))
            {
                // A reachable installer address is copied into the profile, so it is tried first
                // next time.
                SaveUserServerUrl(url);
                return url;
            }
        }
        // Nichts erreichbar: die gespeicherte Adresse nennen (Profil zuerst), die Meldung ist konkret.
        var reported = userUrl ?? installUrl;
        if (reported != null)
        {
            SaveUserServerUrl(reported);
            return reported;
        }
        var entered = PromptForServerUrl();
        if (string.IsNullOrWhiteSpace(entered)) return null;
        SaveUserServerUrl(entered);
        return entered;
    }

    /// Irgendeine Adresse, auch ungeprüft (für die Vorbelegung im Änderungsdialog).
    private static string? ReadAnyServerUrl()
    {
        // Unlike ResolveServerUrl, it also returns non-blank but invalid text, so the change
        // dialog can be pre-filled with it.
        foreach (var path in ConfigPaths())
        {
            if (File.Exists(path))
            {
                var url = File.ReadAllText(path).Trim();
                if (!string.IsNullOrWhiteSpace(url)) return url;
            }
        }
        return null;
    }

    private static string? ReadValidUrl(string? path)
    {
        if (path == null || !File.Exists(path)) return null;
        var url = File.ReadAllText(path).Trim();
        return IsValidUrl(url) ? url : null;
    }

    /// Profil-zuerst-Reihenfolge: eine im Profil gespeicherte Adresse gewinnt vor der des Installers.
    private static IEnumerable<string> ConfigPaths()
    {
        // 1. vom Anwender im Programm geänderte Adresse (dauerhaft im Profil gespeichert)
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PassCircle", "server.url");
        // 2. vom Installer gelieferte Adresse (Installationsordner)
        yield return Path.Combine(AppContext.BaseDirectory, "server.url");
    }

    /// <summary>
    /// Overwrites the file that ConfigPaths yields first, so the saved address wins on the next
    /// start.
    /// </summary>
    private static void SaveUserServerUrl(string url)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PassCircle");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "server.url"), url);
    }

    /// Über die Schaltfläche bzw. F2: Adresse ändern.
    private void ChangeServerAddressInteractive()
    {
        var url = PromptForServerUrl(ResolveServerUrl() ?? ReadAnyServerUrl(),
            "PassCircle – Server-Adresse ändern");
        if (string.IsNullOrWhiteSpace(url)) return;
        SaveUserServerUrl(url);
        // Clears the flag so a failed navigation to the new address shows the error page again.
        _errorShown = false;
        _proxy?.SetServerUrl(url);
        // With the proxy, the local app is reloaded and reaches the new server through
        // SetServerUrl; otherwise the new address is loaded directly.
        try { Web.CoreWebView2.Navigate(_proxy != null ? $"https://{AppHostName}/" : url); }
        catch { }
    }

    private static string ServerErrorHtml(string url)
    {
        // The address is HTML-encoded before being embedded in the markup.
        var u = WebUtility.HtmlEncode(url);
        // The $$$ raw string keeps the single and double braces of the CSS and script literal, so
        // only {{{u}}} is interpolated. The button and F2 post 'pc-change-server', which the
        // WebMessageReceived handler turns into the change dialog.
        return $$$"""
            <!DOCTYPE html><html lang="de"><head><meta charset="utf-8"><style>
            body{font-family:'Segoe UI',Arial,sans-serif;background:#141b38;color:#e8eaf2;margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center}
            .card{max-width:520px;text-align:center;padding:2rem}
            h1{color:#fff;margin:.2rem 0 1rem}.m{color:#9aa6c8}
            code{background:#232a47;padding:.15rem .45rem;border-radius:5px}
            button{margin:.4rem;border:0;border-radius:8px;padding:.7rem 1.2rem;font-size:1rem;cursor:pointer;color:#fff}
            .p{background:#5b8bf7}.s{background:#232a47}
            </style></head><body><div class="card">
            <h1>Server nicht erreichbar</h1>
            <p class="m">PassCircle konnte den Server unter <code>{{{u}}}</code> nicht erreichen.<br>Bitte prüfen, ob der Server läuft und die Adresse stimmt.</p>
            <button class="p" onclick="chg()">Server-Adresse ändern</button>
            <button class="s" onclick="location.reload()">Erneut versuchen</button>
            <p class="m" style="font-size:.85rem;margin-top:1.4rem">Tipp: Adresse jederzeit mit <b>F2</b> änderbar.</p>
            <script>function chg(){try{window.chrome.webview.postMessage('pc-change-server');}catch(e){}}document.addEventListener('keydown',function(e){if(e.key==='F2'){e.preventDefault();chg();}});</script>
            </div></body></html>
            """;
    }

    private static bool IsValidUrl(string url)
        => !string.IsNullOrWhiteSpace(url)
           && Uri.TryCreate(url, UriKind.Absolute, out var uri)
           && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
           && !string.IsNullOrEmpty(uri.Host);

    /// <summary>
    /// Builds a modal dialog in code. It returns the trimmed address only after "Connect" with a
    /// valid URL, and null when the window is closed any other way.
    /// </summary>
    private static string? PromptForServerUrl(string? current = null,
        string title = "PassCircle – Server-Adresse")
    {
        var win = new Window
        {
            Title = title,
            Width = 480, Height = 235, WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize, Background = new SolidColorBrush(Color.FromRgb(26, 31, 54))
        };
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock
        {
            Text = "Adresse des PassCircle-Servers eingeben:", Foreground = Brushes.White,
            FontSize = 14, Margin = new Thickness(0, 0, 0, 8)
        });
        var box = new TextBox
        {
            Text = IsValidUrl(current ?? "") ? current : "https://", FontSize = 14, Padding = new Thickness(6)
        };
        panel.Children.Add(box);
        panel.Children.Add(new TextBlock
        {
            Text = "z. B. https://safe.firma.example:8443   ·   später jederzeit mit F2 änderbar",
            Foreground = Brushes.Gray, FontSize = 11, Margin = new Thickness(0, 4, 0, 14)
        });
        string? result = null;
        var ok = new Button
        {
            Content = "Verbinden", Width = 120, Height = 30, HorizontalAlignment = HorizontalAlignment.Right,
            IsDefault = true
        };
        ok.Click += (_, _) =>
        {
            var u = box.Text.Trim();
            // Invalid input only shows a warning; the dialog stays open for another attempt.
            if (IsValidUrl(u))
            {
                result = u;
                // Setting DialogResult closes the modal window and lets ShowDialog return.
                win.DialogResult = true;
                return;
            }

            MessageBox.Show("Bitte eine gültige Adresse eingeben, z. B. https://safe.firma.example:8443", "PassCircle",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        };
        panel.Children.Add(ok);
        win.Content = panel;
        win.ShowDialog();
        return result;
    }
}
