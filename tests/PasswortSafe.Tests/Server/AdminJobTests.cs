/*
 * Tests admin statistics and user management, update checks, system info, backups and maintenance
 * jobs, directory sync, credential export, audit logs and department listings on the shared test
 * server. Get and Post go through the fixture's admin helpers, Status keeps only the status code,
 * and AsUser creates a fresh non-admin to check 403 answers. Because earlier tests leave rows in
 * the shared database, expected counts are read directly from it rather than fixed. Settings a
 * test changes are scoped with await using around the fixture's Setting helper.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Security;
using PasswortSafe.Server.Services;
using Xunit;
using static System.Net.HttpStatusCode;

namespace PasswortSafe.Tests.Server;

/// <summary>Verwaltung, Protokoll, Abteilungen, AD-Abgleich, Wartung und Export der Zugangsdaten.</summary>
[Collection(ServerCollection.Name)]
public sealed class AdminJobTests(ServerFixture s)
{
    static string Str(JsonNode? n) => (string)n!;
    Task<JsonNode> Get(string path) => s.AdminGet(path);
    Task<JsonNode> Post(string path, object? body = null) => s.AdminPost(path, body);
    Task<HttpStatusCode> Status(string path, object? body = null) => s.Status(path, body, s.Token);
    Task<T> Db<T>(Func<AppDbContext, Task<T>> f) => s.Db(f);
    Task<int> Users() => Db(db => db.Users.CountAsync());
    /// <summary>
    /// Creates a new plain user on every call and requests the path with that user's token.
    /// </summary>
    async Task<HttpStatusCode> AsUser(string path) => (await s.Get(path, s.TokenFor(await s.AddUser()))).Status;

    [Fact]
    public async Task StatsAndUsers_CountAccountsAndLiveItems_AdminsOnly()
    {
        // No token gives 401 and a plain user's token gives 403.
        Assert.Equal((Unauthorized, Forbidden), ((await s.Get("/api/admin/stats")).Status, await AsUser("/api/admin/users")));
        // One live and one trashed item for the admin; only the live one may be counted.
        await s.Add(new VaultItem { UserId = s.AdminId }, new VaultItem { UserId = s.AdminId, DeletedAt = DateTimeOffset.UtcNow });
        var stats = await Get("/api/admin/stats");
        var live = await Db(db => db.VaultItems.CountAsync(i => i.DeletedAt == null));
        // Exactly one admin must be reported across all users.
        Assert.Equal((await Users(), 1, live), ((int)stats["users"]!, (int)stats["admins"]!, (int)stats["items"]!));

        var users = (await Get("/api/admin/users")).AsArray();
        var emails = users.Select(u => Str(u!["email"])).ToList();
        // The user list must already be sorted by email in ordinal order.
        Assert.Equal(emails.Order(StringComparer.Ordinal), emails);
        var admin = users.Single(u => Str(u!["email"]) == ServerFixture.Email)!;
        live = await Db(db => db.VaultItems.CountAsync(i => i.DeletedAt == null && i.UserId == s.AdminId));
        // The admin's item count covers only live items, and every other user is reported as
        // non-admin.
        Assert.Equal((true, live, users.Count - 1), ((bool)admin["isAdmin"]!, (int)admin["itemCount"]!, users.Count(u => !(bool)u!["isAdmin"]!)));
    }

    [Fact]
    public async Task CreateUser_StoresTheAccount_DuplicateAndMissingHashRefused()
    {
        var email = $"new-{Guid.NewGuid():N}@passcircle.test";
        // The email is sent in upper case but looked up below in its original lower case, so the
        // stored address must be lower case.
        object Req(string hash) => new { email = email.ToUpperInvariant(), masterPasswordHash = hash, protectedSymmetricKey = "k", kdfIterations = 600_000 };
        // The first request creates the account, the same email again gives 409, and an empty hash
        // gives 400 even though the email is taken too.
        Assert.Equal((OK, Conflict, BadRequest), (await Status("/api/admin/users", Req("nh")), await Status("/api/admin/users", Req("nh")), await Status("/api/admin/users", Req(""))));
        var u = await Db(db => db.Users.SingleAsync(x => x.Email == email));
        // The new account is enabled, not an admin, and its stored hash verifies against the sent
        // one.
        Assert.True(u.Enabled && !u.IsAdmin && new ServerPasswordHasher().Verify("nh", u.MasterPasswordHashStored));
    }

    [Fact]
    public async Task ApproveAndFlag_SetTheAccountState_PrivateEditionStillRefusesTheLogin()
    {
        var u = await s.AddUser(approved: false);
        var id = u.Id;
        // Reads the pair (IsApproved, Enabled) of the test account.
        Task<(bool, bool)> State() => Db(db => db.Users.Where(x => x.Id == id).Select(x => ValueTuple.Create(x.IsApproved, x.Enabled)).SingleAsync());
        // Approving sets both flags; an unknown id gives 404.
        Assert.Equal((NoContent, NotFound), (await Status($"/api/admin/users/{id}/approve"), await Status($"/api/admin/users/{Guid.NewGuid()}/approve")));
        Assert.Equal((true, true), await State());
        var login = await s.Post("/api/auth/login", new { email = u.Email, masterPasswordHash = "pw" });
        // Even approved and enabled, the login is refused with 403 and a message naming the
        // private edition.
        Assert.Equal((Forbidden, true), (login.Status, Str(login.Json!["message"]).Contains("Privat-Version")));

        // The flag route sets Enabled to the sent value; an unknown id gives 404.
        Assert.Equal((NoContent, NotFound), (await Status($"/api/admin/users/{id}/flag", new { value = false }), await Status($"/api/admin/users/{Guid.NewGuid()}/flag", new { value = true })));
        Assert.Equal((true, false), await State());
        await Post($"/api/admin/users/{id}/flag", new { value = true });
        Assert.Equal((true, true), await State());
    }

    /// <summary>Update-Prüfung gegen eine version.json, einmal auf Loopback (Update:FeedUrl) ausgeliefert.</summary>
    async Task<JsonNode> CheckAgainstFeed(string json)
    {
        // Listens on the fixture's feed port and answers exactly one request.
        using var feed = new HttpListener();
        feed.Prefixes.Add($"http://127.0.0.1:{s.FeedPort}/");
        feed.Start();
        // Started before the check, so the server's feed request finds a listener; the first
        // request gets the JSON and the response is closed.
        var serve = Task.Run(async () =>
        {
            var ctx = await feed.GetContextAsync();
            await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json));
            ctx.Response.Close();
        });
        var r = await Post("/api/admin/update/check");
        // Awaiting serve ensures the single request was answered before the listener is disposed.
        await serve;
        return r;
    }

    [Fact]
    public async Task UpdateCheck_ReadsTheFeed_StatusKeepsIt_FeedErrorReported()
    {
        var r = await CheckAgainstFeed("""{"latest":"99.1.0","url":"https://dl/full","urls":{"free":"https://dl/free"},"security":true,"changelog":[{"version":"99.1.0","notes":"neu"}]}""");
        // downloadUrl takes the "free" entry from urls rather than the top-level url.
        Assert.Equal(("99.1.0", true, true, "https://dl/free"), (Str(r["latestVersion"]), (bool)r["updateAvailable"]!, (bool)r["security"]!, Str(r["downloadUrl"])));
        Assert.Equal(("neu", true), (Str(r["changelog"]![0]!["notes"]), r["error"] is null));
        // The status route returns the last check result unchanged.
        Assert.Equal(r.ToJsonString(), (await Get("/api/admin/update/status")).ToJsonString());

        // No listener runs for this second check, so reading the feed fails: the last known
        // version is kept and an error is set.
        var failed = await Post("/api/admin/update/check");
        Assert.Equal(("99.1.0", true), (Str(failed["latestVersion"]), failed["error"] is not null));
    }

    [Fact]
    public async Task UpdateCheck_OlderFeedVersionIsNoUpdate()
    {
        var r = await CheckAgainstFeed("""{"latest":"0.0.1","changelog":[{"version":"0.0.1","notes":"alt"}]}""");
        // A feed version older than the running one is no update, and its changelog entries are
        // dropped.
        Assert.Equal((false, 0), ((bool)r["updateAvailable"]!, r["changelog"]!.AsArray().Count));
    }

    [Fact]
    public async Task SystemInfo_NamesProviderAndDatabaseFile_AdminsOnly()
    {
        Assert.Equal(Forbidden, await AsUser("/api/admin/system-info"));
        var i = await Get("/api/admin/system-info");
        // The provider name and the database file inside the data directory are reported.
        Assert.Equal(("SQLite", Path.Combine(s.Dir, "passwortsafe.db")), (Str(i["provider"]), Str(i["dataSource"])));
    }

    [Fact]
    public async Task SystemInfo_DataDirIsTheDataFolder() => Assert.Equal(s.Dir, Str((await Get("/api/admin/system-info"))["dataDir"]));

    [Fact]
    public async Task BackupRun_CopiesTheDatabase_KeepsTheNewestPerRetention()
    {
        // Retention 2, scoped to this test by await using.
        await using var _ = await s.Setting("Backup:Retention", "2");
        var file = "";
        // Three runs with short sleeps between them, so their timestamped file names differ.
        for (var i = 0; i < 3; i++, Thread.Sleep(5)) file = Str((await Post("/api/admin/backup/run"))["value"]);
        var dir = Path.Combine(s.Dir, "backups");
        // The backup lies in the backups folder, and only the two newest of three remain.
        Assert.Equal((dir, 2), (Path.GetDirectoryName(file), Directory.GetFiles(dir, "passwortsafe-*.db").Length));
        // Pooling=false so the file is released when the connection is disposed.
        using var c = new SqliteConnection($"Data Source={file};Pooling=false");
        c.Open();
        // The copy is a usable database that contains the admin account.
        Assert.Equal(ServerFixture.Email, new SqliteCommand("SELECT Email FROM Users WHERE IsAdmin = 1", c).ExecuteScalar());
    }

    [Fact]
    public async Task MaintenanceRun_PurgesExpiredTrash_RunsBackup_UnknownJobNotFound()
    {
        // Trashed 91 and 89 days ago, on either side of the 90-day trash retention.
        VaultItem old = new() { UserId = s.AdminId, DeletedAt = DateTimeOffset.UtcNow.AddDays(-91) }, recent = new() { UserId = s.AdminId, DeletedAt = DateTimeOffset.UtcNow.AddDays(-89) };
        await s.Add(old, recent);
        Assert.Equal(Forbidden, await s.Status($"/api/maintenance/run/{MaintenanceService.TrashPurgeJob}", null, s.TokenFor(await s.AddUser())));
        Assert.Equal(NoContent, await Status($"/api/maintenance/run/{MaintenanceService.TrashPurgeJob}"));
        // Only the item trashed 89 days ago remains.
        Assert.Equal(new[] { recent.Id }, await Db(db => db.VaultItems.Where(i => i.Id == old.Id || i.Id == recent.Id).Select(i => i.Id).ToListAsync()));

        var backups = Directory.CreateDirectory(Path.Combine(s.Dir, "backups"));
        // An empty placeholder with the earliest timestamp, so retention 1 must remove it.
        await File.WriteAllTextAsync(Path.Combine(backups.FullName, "passwortsafe-00000000-000000-000.db"), "");
        await using var _ = await s.Setting("Backup:Retention", "1");
        Assert.Equal(NoContent, await Status($"/api/maintenance/run/{MaintenanceService.BackupJob}"));
        // Exactly one backup is left and it is not the placeholder.
        Assert.DoesNotContain("-00000000-", Assert.Single(backups.GetFiles()).Name);   // wie backup/run: die Aufbewahrung gilt
        // An unknown job id gives 404.
        Assert.Equal(NotFound, await Status($"/api/maintenance/run/{Guid.NewGuid()}"));
    }

    [Fact]
    public async Task AdSync_InvitesTheSelectedOusUsersOnce()
    {
        await using var baseDn = await s.Setting("Ad:BaseDn", null);   // der Abgleich legt die erkannte Basis-DN ab
        Assert.Equal(Forbidden, await s.Status("/api/sync/ad", null, s.TokenFor(await s.AddUser())));
        // Without selected OUs the sync answers with an error field instead of a result.
        Assert.NotNull((await Post("/api/sync/ad"))["error"]);
        await using var _ = await s.Setting("Ad:SelectedOus", """["OU=IT,DC=firma,DC=local"]""");
        try
        {
            var r = await Post("/api/sync/ad");
            // All three users of the IT OU are invited and none skipped.
            Assert.Equal((3, 0), ((int)r["invited"]!, (int)r["skipped"]!));
            var invited = await Db(db => db.Invitations.Where(i => i.AdManaged).Select(i => i.Email).OrderBy(e => e).ToListAsync());
            Assert.Equal(new[] { "anna.admin@firma.local", "dora.dev@firma.local", "timo@demo.example" }, invited);
            r = await Post("/api/sync/ad");
            // A second run skips all three because their invitations already exist.
            Assert.Equal((0, 3), ((int)r["invited"]!, (int)r["skipped"]!));
        }
        finally { await s.Db(db => db.Invitations.Where(i => i.AdManaged).ExecuteDeleteAsync()); }
    }

    [Fact]
    public async Task CredentialExport_SmtpForAdmins_AdForDomainAdmins_Sealed()
    {
        Assert.Equal(Forbidden, await s.Status("/api/admin/smtp-credential", null, s.TokenFor(await s.AddUser())));
        // The SMTP credential comes back sealed and opens with the key file in the data directory.
        var smtp = Str((await Post("/api/admin/smtp-credential"))["protected"]);
        Assert.Equal("mailer", Str(ServerFixture.Open(File.ReadAllBytes(Path.Combine(s.Dir, "credential.key")), smtp)["user"]));
        // While Email:User is overridden, the export reflects the new user name.
        await using (await s.Setting("Email:User", "app-mailer"))   // wie /api/setup/mail-settings speichert: vor der Konfiguration
            smtp = Str((await Post("/api/admin/smtp-credential"))["protected"]);
        Assert.Equal("app-mailer", Str(ServerFixture.Open(File.ReadAllBytes(Path.Combine(s.Dir, "credential.key")), smtp)["user"]));
        // Each read is written to the audit log, which the admin can list and fetch by id.
        var exported = (await Get("/api/audit/logs?take=1000&type=SmtpCredentialRead")).AsArray()[0]!;   // das Protokoll gehört dem Admin
        Assert.Equal(Str(exported["id"]), Str((await Get($"/api/audit/logs/{exported["id"]}"))["id"]));

        // The directory credential is refused while the admin is not directory-authenticated.
        Assert.Equal(Forbidden, (await s.Get("/api/admin/ad-credential", s.Token)).Status);
        // KeepAdmin restores the admin account after it is switched to directory authentication.
        await using var _ = await s.KeepAdmin();
        await s.Admin(u => u.AdAuth = true);
        // This credential is sealed with the data protection key rather than credential.key.
        Assert.Equal("svc-ad", Str(ServerFixture.Open(s.Service<TlsCertService>().DataProtectionKey(), Str((await Get("/api/admin/ad-credential"))["protected"]))["user"]));
    }

    [Fact]
    public async Task AuditLogs_ListDetailAndVerify_VerifyFindsTampering()
    {
        // The description holds a {user:id} placeholder that the listing replaces with the user's
        // email.
        var log = new EventLog { Severity = 1, Type = "Test:Audit", Description = $"für {{user:{s.AdminId}}}", UserId = s.AdminId, EventUserId = s.AdminId };
        // The integrity value is computed before saving, so verify finds the row intact until it
        // is changed.
        log.Integrity = log.ComputeIntegrity();
        await s.Add(log);
        var listed = (await Get("/api/audit/logs?take=1000")).AsArray().Single(l => Str(l!["id"]) == log.Id.ToString())!;
        Assert.Equal("für " + ServerFixture.Email, Str(listed["description"]));
        Assert.Equal(listed.ToJsonString(), (await Get($"/api/audit/logs/{log.Id}")).ToJsonString());
        Assert.Equal(NotFound, (await s.Get($"/api/audit/logs/{Guid.NewGuid()}", s.Token)).Status);

        // Nothing is broken before tampering, and a plain user may not run verify.
        Assert.Equal((0, Forbidden), ((int)(await Post("/api/audit/logs/verify"))["broken"]!, await s.Status("/api/audit/logs/verify", null, s.TokenFor(await s.AddUser()))));
        // Changes the description without recomputing the integrity value.
        await Db(db => db.EventLogs.Where(l => l.Id == log.Id).ExecuteUpdateAsync(u => u.SetProperty(l => l.Description, "geändert")));
        var v = await Post("/api/audit/logs/verify");
        // The tampered row is removed before asserting, so a failing assertion does not leave a
        // broken log for other tests.
        await Db(db => db.EventLogs.Where(l => l.Id == log.Id).ExecuteDeleteAsync());
        // Verify counts one broken entry and names it first.
        Assert.Equal((1, log.Id.ToString()), ((int)v["broken"]!, Str(v["firstBroken"])));
    }

    [Fact]
    public async Task Departments_CountMembersAndLiveItems_MembersListEveryAccount()
    {
        var other = await s.AddUser();
        var d = new Department { Name = "IT-Test" };
        // The admin is the only member, with write access; the department has one live and one
        // trashed item.
        await s.Add(d, new DepartmentMembership { DepartmentId = d.Id, UserId = s.AdminId, EncryptedDepartmentKey = "k", CanWrite = true },
            new DepartmentItem { DepartmentId = d.Id }, new DepartmentItem { DepartmentId = d.Id, DeletedAt = DateTimeOffset.UtcNow });
        var row = (await Get("/api/departments")).AsArray().Single(x => Str(x!["id"]) == d.Id.ToString())!;
        // The trashed item is not counted.
        Assert.Equal((1, 1), ((int)row["memberCount"]!, (int)row["itemCount"]!));

        var members = (await Get($"/api/departments/{d.Id}/members")).AsArray();
        JsonNode Of(Guid id) => members.Single(m => Str(m!["userId"]) == id.ToString())!;
        // The member list covers every account, marking who is a member and who may write.
        Assert.Equal((await Users(), true, true, false), (members.Count, (bool)Of(s.AdminId)["isMember"]!, (bool)Of(s.AdminId)["canWrite"]!, (bool)Of(other.Id)["isMember"]!));
        Assert.Equal(NotFound, (await s.Get($"/api/departments/{Guid.NewGuid()}/members", s.Token)).Status);
    }
}
