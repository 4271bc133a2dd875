using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Xunit;

namespace PasswortSafe.Tests.Server;

/// <summary>Aufrufe ohne Anmeldung: Health, Server-Info, CA, Branding, Lizenz, Registrierungsstatus, Client-Updates.</summary>
[Collection(ServerCollection.Name)]
public sealed class PublicJobTests(ServerFixture s)
{
    async Task<JsonNode> Get(string path) => (await s.Get(path)).Json!;

    [Fact]
    public async Task HealthServerInfoAndTlsCa_TheCaValidatesTheServerCertificate()
    {
        Assert.Equal("ok", (string)(await Get("/api/health"))["status"]!);
        var info = await Get("/api/server/info");
        Assert.Equal((Dns.GetHostName(), 7048), ((string)info["host"]!, (int)info["port"]!));

        var res = await s.Http.GetAsync("/api/tls-ca");
        Assert.Equal("application/x-x509-ca-cert", res.Content.Headers.ContentType!.MediaType);
        using var ca = X509CertificateLoader.LoadCertificate(await res.Content.ReadAsByteArrayAsync());
        using var server = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(s.Dir, "server.pfx"), File.ReadAllText(Path.Combine(s.Dir, "tls.key")).Trim());
        using var chain = new X509Chain { ChainPolicy = { TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck, CustomTrustStore = { ca } } };
        Assert.True(chain.Build(server) && !ca.HasPrivateKey);
    }

    [Fact]
    public async Task Branding_DefaultFooterAndServerVersion_StoredSettingsWin()
    {
        var b = await Get("/api/branding");
        Assert.Equal("TORTARIO-IT", (string)b["footerText"]!);
        Assert.Equal((string)(await s.Get("/api/admin/system-info", s.Token)).Json!["version"]!, (string)b["version"]!);
        await using var _ = await s.Setting("Branding:FooterText", "Muster GmbH");
        Assert.Equal("Muster GmbH", (string)(await Get("/api/branding"))["footerText"]!);
    }

    [Fact]
    public async Task License_PrivateEditionIsFreeAndNeverExpires()
    {
        var l = await Get("/api/license");
        Assert.Equal(("free", false, -1), ((string)l["edition"]!, (bool)l["expired"]!, (int)l["daysRemaining"]!));
    }

    [Fact]
    public async Task RegistrationStatus_FollowsTheSettings()
    {
        async Task<(bool, int, bool)> Status()
        {
            var d = await Get("/api/auth/registration-status");
            return ((bool)d["allowOpenRegistration"]!, (int)d["rememberMaxHours"]!, (bool)d["adLoginEnabled"]!);
        }
        Assert.Equal((true, 8, false), await Status());
        await using var a = await s.Setting("Auth:AllowOpenRegistration", "false");
        await using var b = await s.Setting("Auth:RememberMaxHours", "12");
        await using var c = await s.Setting("Ad:Enabled", "true");
        await using var d = await s.Setting("Ad:AuthUsers", "sso");
        Assert.Equal((false, 12, true), await Status());
    }

    [Fact]
    public async Task ClientUpdate_NewestPackageOfThePlatform_AndItsDownload()
    {
        var dir = Directory.CreateDirectory(Path.Combine(s.Dir, "updates")).FullName;
        foreach (var (name, text) in new[] { ("PassCircle-Setup-1.9.0.exe", "alt"), ("PassCircle-Setup-1.10.0.exe", "neu!"), ("PassCircle-2.0.0.dmg", "mac"), ("notes.txt", " Neu: X \n") })
            File.WriteAllText(Path.Combine(dir, name), text);
        var u = await Get("/api/client/update?platform=win");
        Assert.Equal((true, "1.10.0", "PassCircle-Setup-1.10.0.exe", 4L, "Neu: X"), ((bool)u["available"]!, (string)u["version"]!, (string)u["fileName"]!, (long)u["size"]!, (string)u["notes"]!));
        var dl = await s.Http.GetAsync("/api/update/client/download?platform=win");
        Assert.Equal(("neu!", true), (await dl.Content.ReadAsStringAsync(), dl.Headers.CacheControl!.NoStore));

        Assert.False((bool)(await Get("/api/client/update?platform=linux"))["available"]!);
        Assert.Equal(HttpStatusCode.NotFound, (await s.Http.GetAsync("/api/update/client/download?platform=linux")).StatusCode);
    }
}
