/*
 * Starts the built server as its own dotnet process on two free ports with a fresh temporary data
 * folder, then polls its HTTPS health endpoint until it answers. It then checks the certificate
 * issuer, the HTTP-to-HTTPS redirect and that the database, key and certificate files were
 * written. Output and error lines are collected so that a crash shows the server's log.
 */
using System.Diagnostics;
using System.Net;
using Xunit;

namespace PasswortSafe.Tests.Server;

/// <summary>Start wie im README: das gebaute Server-Programm als eigener Prozess mit freien Ports und eigenem Datenordner.</summary>
public sealed class ServerStartTests
{
    [Fact]
    public async Task Start_ListensOnHttpsAndHttp_CreatesDatabaseTlsAndKeyFiles()
    {
        var dir = Path.Combine(Path.GetTempPath(), "pc-start-" + Guid.NewGuid().ToString("N"));
        int http = ServerFixture.FreePort(), https = ServerFixture.FreePort();
        var psi = new ProcessStartInfo("dotnet", [typeof(Program).Assembly.Location, $"--Server:HttpPort={http}", $"--Server:HttpsPort={https}"])
        {
            RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory,
            Environment = { ["PASSCIRCLE_DATA_DIR"] = dir, ["Logging__LogLevel__Default"] = "Warning" }
        };
        using var p = Process.Start(psi)!;
        var log = new System.Collections.Concurrent.ConcurrentQueue<string?>();
        p.OutputDataReceived += (_, e) => log.Enqueue(e.Data);
        p.ErrorDataReceived += (_, e) => log.Enqueue(e.Data);
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        string? issuer = null;
        // The callback remembers the first certificate's issuer and accepts any certificate with
        // an issuer, so the server's own root need not be trusted by the machine; redirects stay
        // off so the 307 itself can be checked.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (_, c, _, _) => (issuer ??= c?.Issuer) != null });
        try
        {
            HttpResponseMessage? health = null;
            // Up to 240 tries with 250 ms after each refused connection, about a minute; if none
            // succeeds, health stays null and the test fails below.
            for (var i = 0; i < 240 && health is null; i++)
            {
                // Checked every round so an early crash fails at once with the collected log
                // instead of waiting out the loop.
                Assert.False(p.HasExited, "Server beendet: " + string.Join('\n', log));
                try { health = await client.GetAsync($"https://localhost:{https}/api/health"); }
                catch (HttpRequestException) { await Task.Delay(250); }
            }
            Assert.Equal((HttpStatusCode.OK, "CN=PassCircle Root CA"), (health!.StatusCode, issuer));
            // HTTP (nur localhost) leitet auf den HTTPS-Port um
            var redirect = await client.GetAsync($"http://localhost:{http}/api/health");
            Assert.Equal((HttpStatusCode.TemporaryRedirect, $"https://localhost:{https}/api/health"), (redirect.StatusCode, redirect.Headers.Location!.ToString()));
            foreach (var file in new[] { "passwortsafe.db", "server.jwt.key", "tls.key", "server.pfx", "ca.pfx" })
                Assert.True(new FileInfo(Path.Combine(dir, file)).Length > 0, file);
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(dir, "dp-keys")));
        }
        finally
        {
            // Kills the whole process tree and waits for it, so file handles are released before
            // the folder is deleted; an IOException from a still-locked file is ignored.
            p.Kill(true);
            await p.WaitForExitAsync();
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }
}
