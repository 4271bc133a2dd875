/*
 * Exercises the admin and directory routes of the running test server through the shared fixture's
 * HTTP client, with direct database reads to check what the routes stored. Small helpers send GET,
 * POST, status-only and raw-method requests carrying the admin bearer token, and Stored posts a
 * literal JSON null body so that a route falls back to its saved configuration. KeepSettings
 * snapshots the named setting rows before a test changes them and returns a Keep whose
 * asynchronous disposal puts that snapshot back, so tests sharing one server leave the settings as
 * they found them. AdConfig builds the directory configuration body whose OU selection and mode
 * drive the sync and query assertions.
 */
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Services;
using Xunit;
using static System.Net.HttpStatusCode;

namespace PasswortSafe.Tests.Server;

/// <summary>Verwaltungs- und AD-Routen aus Program.AccountRoutes.cs (AdminEndpointsService) über FakeDirectoryService.</summary>
[Collection(ServerCollection.Name)]
public sealed class AdminAdTests(ServerFixture s)
{
    /// <summary>
    /// Distinguished names of the three OUs below the base DN; the browse test expects exactly
    /// these as the children of DC=firma,DC=local.
    /// </summary>
    const string It = "OU=IT,DC=firma,DC=local", A = "OU=Abteilung A,DC=firma,DC=local", B = "OU=Abteilung B,DC=firma,DC=local";
    /// <summary>
    /// Every directory setting a test may write, bind password and OU selection included; the tests
    /// that save a directory configuration pass all of them to KeepSettings.
    /// </summary>
    static readonly string[] AdKeys = ["Ad:Enabled", "Ad:Host", "Ad:Port", "Ad:UseSsl", "Ad:BaseDn", "Ad:AuthMode", "Ad:BindUser", "Ad:AuthUsers", "Ad:SelectedOus", "Ad:BindPasswordEnc", "Ad:MatchAttribute"];
    static string Str(JsonNode? n) => (string)n!;
    async Task<JsonNode> Get(string path) => (await s.Get(path, s.Token)).Json!;
    async Task<JsonNode> Post(string path, object? body = null) => (await s.Post(path, body, s.Token)).Json!;
    /// <summary>
    /// Returns only the status code, for assertions on refusals and empty 204 answers where the
    /// body is irrelevant.
    /// </summary>
    Task<HttpStatusCode> Status(string path, object? body = null) => s.Status(path, body, s.Token);
    async Task<HttpResponseMessage> Send(HttpMethod m, string path, object? body = null)
    {
        // An HttpContent body is sent unchanged, which is how Stored gets its raw "null" through;
        // any other non-null object is serialized as JSON, and null sends no body at all.
        using var req = new HttpRequestMessage(m, path) { Content = body as HttpContent ?? (body is null ? null : System.Net.Http.Json.JsonContent.Create(body)) };
        // Raw requests bypass the fixture's Get/Post helpers, so the admin bearer token is
        // attached here by hand.
        req.Headers.Authorization = new("Bearer", s.Token);
        return await s.Http.SendAsync(req);
    }
    /// <summary>
    /// DELETE is sent without a body and only the status is kept.
    /// </summary>
    async Task<HttpStatusCode> Delete(string path) => (await Send(HttpMethod.Delete, path)).StatusCode;

    // Body "null": die Route nimmt die gespeicherte Konfiguration.
    async Task<JsonNode> Stored(string path) => JsonNode.Parse(await (await Send(HttpMethod.Post, path, new StringContent("null", System.Text.Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync())!;

    /// <summary>
    /// Reads the current rows with AsNoTracking, so the snapshot entities stay detached and can be
    /// added again later; a key that had no row before is simply deleted on restore, which also
    /// removes rows the test created.
    /// </summary>
    async Task<Keep> KeepSettings(params string[] keys)
    {
        var old = await s.Db(db => db.Settings.AsNoTracking().Where(e => keys.Contains(e.Key)).ToListAsync());
        // The restore delegate only runs on disposal: it deletes every row for the keys and then
        // inserts the snapshot, so changed values and newly added rows both return to the earlier
        // state.
        return new Keep(() => s.Db(async db => { await db.Settings.Where(e => keys.Contains(e.Key)).ExecuteDeleteAsync(); db.Settings.AddRange(old); return await db.SaveChangesAsync(); }));
    }
    /// <summary>
    /// Lets the restore run through await using, so settings come back even when an assertion
    /// throws in the middle of a test.
    /// </summary>
    sealed class Keep(Func<Task> undo) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync() => await undo();
    }

    /// <summary>
    /// Port 0 is sent together with useSsl true; the save test expects 636 back from the route. A
    /// null password sends no new bind password.
    /// </summary>
    static object AdConfig(string authUsers, string? password, params string[] ous) => new { enabled = true, host = "dc.firma.local", port = 0, useSsl = true, baseDn = "DC=firma,DC=local", authMode = "service", bindUser = "svc", newPassword = password, selectedOuDns = ous, authUsers };

    [Fact]
    public async Task SettingsAnalyticsMigration_ReadWriteCountExport()
    {
        // All four settings this test writes are restored when the test ends.
        await using var _ = await KeepSettings("Auth:AllowOpenRegistration", "Auth:RememberMaxHours", "Trash:RetentionDays", "Update:AutoCheck");
        Assert.Equal(NoContent, await Status("/api/admin/settings", new { allowOpenRegistration = false, rememberMaxHours = 12, trashRetentionDays = 30, updateAutoCheck = true }));
        // The settings read back must match the saved values exactly, field names and order
        // included, because whole JSON strings are compared.
        Assert.Equal("""{"allowOpenRegistration":false,"rememberMaxHours":12,"trashRetentionDays":30,"updateAutoCheck":true}""", (await Get("/api/admin/settings")).ToJsonString());
        // Both requests carry a single value just above what the route accepts, 721 hours and 366
        // days, and each is refused with 400.
        Assert.Equal((BadRequest, BadRequest), (await Status("/api/admin/settings", new { rememberMaxHours = 721 }), await Status("/api/admin/settings", new { trashRetentionDays = 366 })));

        var a = await Get("/api/admin/analytics");
        // The counts are compared with direct database counts because other tests in the shared
        // database add rows; the retention is the 30 days saved above.
        Assert.Equal((await s.Db(db => db.Users.CountAsync()), await s.Db(db => db.Departments.CountAsync()), 30), ((int)a["users"]!, (int)a["departments"]!, (int)a["trashRetentionDays"]!));
        // The test server runs on SQLite, so the migration caps name that provider.
        Assert.Equal("Sqlite", Str((await Get("/api/admin/migration/caps"))["provider"]));
        var export = await Get("/api/admin/migration/export");
        // The export is recognized by its format tag and must contain the fixture admin's account.
        Assert.Equal(("passcircle-export", true), (Str(export["format"]), export["users"]!.AsArray().Any(u => Str(u!["email"]) == ServerFixture.Email)));
    }

    [Fact]
    public async Task Backup_SettingsListAndRestore_ServerReadsTheRestoredDatabase()
    {
        // A random folder name under the test data directory gives an empty backup list, so the
        // single backup made below is the only entry.
        await using var _ = await KeepSettings("Backup:Path", "Backup:Retention");
        var dir = Path.Combine(s.Dir, "bk-" + Guid.NewGuid().ToString("N")[..6]);
        Assert.Equal(NoContent, await Status("/api/admin/backup-settings", new { path = dir, retention = 5 }));
        // An absolute path resolves to itself, so path and resolvedPath are equal; the $$ raw
        // string keeps single braces literal and interpolates only {{dir}}.
        Assert.Equal($$"""{"path":"{{dir}}","resolvedPath":"{{dir}}","retention":5}""", (await Get("/api/admin/backup-settings")).ToJsonString());
        // Retention 0 and a relative path are each refused with 400.
        Assert.Equal((BadRequest, BadRequest), (await Status("/api/admin/backup-settings", new { retention = 0 }), await Status("/api/admin/backup-settings", new { path = "rel/dir", retention = 3 })));

        // The run answers with the full backup file path; the listing shows only the file name.
        var name = Path.GetFileName(Str((await Post("/api/admin/backup/run"))["value"]));
        Assert.Equal(name, Str((await Get("/api/admin/backups")).AsArray().Single()!["name"]));
        // A user added after the backup must be gone once the backup is restored, which shows the
        // server reads the restored database.
        var later = await s.AddUser();
        Assert.Equal(name, Str((await Post("/api/admin/backups/restore", new { name }))["value"]));
        Assert.Equal(0, (int)(await Get("/api/admin/users")).AsArray().Count(u => Str(u!["email"]) == later.Email));
        // A name that climbs out of the backup folder toward the live database file is answered
        // with 404.
        Assert.Equal(NotFound, await Status("/api/admin/backups/restore", new { name = "../passwortsafe.db" }));
    }

    [Fact]
    public async Task HttpConfig_PortAndDisabled_StoredAndRead()
    {
        await using var _ = await KeepSettings("Server:HttpPort", "Server:HttpDisabled");
        // The port travels in the query string rather than a body and is echoed back.
        Assert.Equal(8089, (int)(await s.Post("/api/admin/http-config?port=8089", null, s.Token)).Json!["port"]!);
        // 70000 is above the highest TCP port, 65535, and is refused.
        Assert.Equal(BadRequest, await Status("/api/admin/http-config?port=70000"));
        Assert.Equal(NoContent, await Status("/api/admin/http-disabled", new { disabled = true }));
        // The read route reports both stored values together.
        Assert.Equal("""{"port":8089,"disabled":true}""", (await Get("/api/admin/http-config")).ToJsonString());
    }

    [Fact]
    public async Task Users_RoleResetLockoutDelete_SelfAndAdAccountsProtected()
    {
        User u = await s.AddUser(), ad = await s.AddUser(adAuth: true);
        // Puts the user into a lockout directly in the database, five failed logins and locked for
        // an hour, so clear-lockout has something to reset.
        await s.Db(db => db.Users.Where(x => x.Id == u.Id).ExecuteUpdateAsync(x => x.SetProperty(p => p.FailedLoginCount, 5).SetProperty(p => p.LockedUntil, DateTimeOffset.UtcNow.AddHours(1))));
        // The role route toggles the admin flag and answers with the new value: true on the first
        // call, false on the second.
        Assert.True((bool)(await Post($"/api/admin/users/{u.Id}/role"))["value"]!);
        Assert.False((bool)(await Post($"/api/admin/users/{u.Id}/role"))["value"]!);
        // An admin may not change their own role.
        Assert.Equal(BadRequest, await Status($"/api/admin/users/{s.AdminId}/role"));

        // The reset body is what a client would send: the new master password hash, a newly
        // wrapped key and its KDF iteration count.
        object Reset = new { masterPasswordHash = "temp", protectedSymmetricKey = "psk2", kdfIterations = 700_000 };
        // Without a token the route answers 401; with the user's own non-admin token it answers
        // 403.
        Assert.Equal((Unauthorized, Forbidden), (await s.Status($"/api/admin/users/{u.Id}/clear-lockout"), await s.Status($"/api/admin/users/{u.Id}/reset-password", Reset, s.TokenFor(u))));
        // The reset works for a local account but is refused for the directory-authenticated
        // account and for the calling admin.
        Assert.Equal((NoContent, BadRequest, BadRequest), (await Status($"/api/admin/users/{u.Id}/reset-password", Reset), await Status($"/api/admin/users/{ad.Id}/reset-password", Reset), await Status($"/api/admin/users/{s.AdminId}/reset-password", Reset)));
        Assert.Equal(NoContent, await Status($"/api/admin/users/{u.Id}/clear-lockout"));
        var row = await s.Db(db => db.Users.AsNoTracking().SingleAsync(x => x.Id == u.Id));
        // The stored hash must verify against the sent hash, key and iterations must be replaced,
        // and clear-lockout must have zeroed the counter and the lock time.
        Assert.Equal((true, "psk2", 700_000, 0, null), (new PasswortSafe.Server.Security.ServerPasswordHasher().Verify("temp", row.MasterPasswordHashStored), row.ProtectedSymmetricKey, row.KdfIterations, row.FailedLoginCount, row.LockedUntil));

        var d = new Department { Name = "del" };
        // The user owns a vault item and a department membership, so deletion has dependent rows
        // to deal with.
        await s.Add(d, new VaultItem { UserId = u.Id }, new DepartmentMembership { DepartmentId = d.Id, UserId = u.Id });
        Assert.Equal((NoContent, BadRequest), (await Delete($"/api/admin/users/{u.Id}"), await Delete($"/api/admin/users/{s.AdminId}")));
        // Deleting the user also removes the user's vault items.
        Assert.False(await s.Db(async db => await db.Users.AnyAsync(x => x.Id == u.Id) || await db.VaultItems.AnyAsync(x => x.UserId == u.Id)));
        // The department itself stays after its only member is deleted.
        Assert.Contains((await Get("/api/admin/departments")).AsArray(), d => Str(d!["name"]) == "del");
    }

    [Fact]
    public async Task AdConfig_SavedAndRead_BindPasswordProtectedNeverReturned_DirectoryQueries()
    {
        await using var _ = await KeepSettings(AdKeys);
        var saved = (await s.Post("/api/admin/ad-config", AdConfig("sso", "Bind!Geheim", It), s.Token)).Json!;
        // Port 0 was sent with SSL on and the response shows 636; hasBindPassword reports that a
        // password exists without returning it.
        Assert.Equal((true, 636, "sso", It), ((bool)saved["hasBindPassword"]!, (int)saved["port"]!, Str(saved["authUsers"]), Str(saved["selectedOuDns"]![0])));
        var stored = await s.Db(db => db.Settings.Where(e => e.Key == "Ad:BindPasswordEnc").Select(e => e.Value).SingleAsync());
        // The plain bind password may appear neither in the stored setting value nor in the
        // configuration read back; joining both strings lets one assertion cover both.
        Assert.DoesNotContain("Bind!Geheim", stored + (await s.Get("/api/admin/ad-config", s.Token)).Json!.ToJsonString());

        // The null body makes discovery use the configuration saved just above.
        Assert.True((bool)(await Stored("/api/admin/ad-discover"))["ok"]!);
        // Browsing without a dn returns the base DN as the single root.
        Assert.Equal("DC=firma,DC=local", Str((await Post("/api/admin/ad-browse", new { })).AsArray().Single()!["dn"]));
        // The returned children are sorted before comparing, so the expected order is A, B, It.
        Assert.Equal(new[] { A, B, It }, (await Post("/api/admin/ad-browse", new { dn = "DC=firma,DC=local" })).AsArray().Select(o => Str(o!["dn"])).Order());
        Assert.Equal("Vertrieb", Str((await Post("/api/admin/ad-ou-tree", new { dn = A }))[0]!["children"]![0]!["name"]));
        // An empty body lists the directory users of the stored selection; three are expected.
        Assert.Equal(3, (await Post("/api/admin/ad-ou-users", new { })).AsArray().Count);
        // Test authentication succeeds only with the fake directory's test password; a wrong
        // password gives ok false.
        Assert.Equal((true, false), ((bool)(await Post("/api/admin/ad-test-auth", new { username = "bberg", password = FakeDirectoryService.TestPassword }))["ok"]!,
            (bool)(await Post("/api/admin/ad-test-auth", new { username = "bberg", password = "falsch" }))["ok"]!));
        Assert.True((bool)(await Post("/api/admin/ad-groups/test-lookup", new { name = "Vertrieb" }))["found"]!);
        // A DOMAIN\name identifier is resolved to the directory user, whose entry lies outside the
        // selected OU, so inSelectedOus is false.
        var inspect = await Post("/api/admin/ad-inspect", new { identifier = @"FIRMA\bberg" });
        Assert.Equal(("bernd.berg@firma.local", false), (Str(inspect["directoryUser"]!["email"]), (bool)inspect["inSelectedOus"]!));
        // An identifier the directory does not know gives 404.
        Assert.Equal(NotFound, await Status("/api/admin/ad-inspect", new { identifier = "niemand" }));

        // The attribute is sent in lower case; the service configuration then shows the stored
        // canonical casing.
        Assert.Equal(OK, (await Send(HttpMethod.Patch, "/api/admin/ad-config/match-attribute", new { matchAttribute = "samaccountname" })).StatusCode);
        Assert.Equal("sAMAccountName", Str((await Get("/api/admin/ad-config/service"))["matchAttribute"]));
    }

    [Fact]
    public async Task AdSync_PreviewInviteSso_RemovedDisabledAdminsKept_ThenAdLogin()
    {
        await using var _ = await KeepSettings(AdKeys);
        // Both accounts are directory-managed but absent from the directory: sync must disable the
        // plain one and leave the admin enabled.
        User gone = new() { Email = $"gone-{Guid.NewGuid():N}@firma.local", Enabled = true, IsApproved = true, AdManaged = true },
            boss = new() { Email = $"boss-{Guid.NewGuid():N}@firma.local", Enabled = true, IsApproved = true, AdManaged = true, IsAdmin = true };
        await s.Add(gone, boss);
        try
        {
            // Invite mode with OU B is stored as the configuration the later null-body run uses.
            await Post("/api/admin/ad-config", AdConfig("invite", null, B));
            // The preview passes its own OU list, A, instead of the stored one and reports one new
            // user.
            var preview = await Post("/api/admin/ad-sync/run", new { preview = true, selectedOuDns = new[] { A } });
            Assert.Equal((1, "bernd.berg@firma.local"), ((int)preview["invited"]!, Str(preview["details"]!.AsArray().First(d => (bool)d!["isNew"]!)!["email"])));
            // The real run uses the stored OU B: one invitation and one disabled account, the
            // missing plain one.
            var run = await Stored("/api/admin/ad-sync/run");
            Assert.Equal((1, 1), ((int)run["invited"]!, (int)run["disabled"]!));
            Assert.True(await s.Db(db => db.Invitations.AnyAsync(i => i.Email == "clara.chef@firma.local" && i.AdManaged)));
            // The plain missing account is now disabled while the missing admin stays enabled.
            Assert.Equal((false, true), await s.Db(async db => (await db.Users.AnyAsync(u => u.Id == gone.Id && u.Enabled), await db.Users.AnyAsync(u => u.Id == boss.Id && u.Enabled))));
            var status = await Get("/api/admin/ad-sync");
            // The status names the provider and repeats the result of the last run.
            Assert.Equal(("fake", 1), (Str(status["provider"]), (int)status["lastRun"]!["result"]!["invited"]!));
            // Clearing the sync log removes every log row.
            Assert.Equal(NoContent, await Delete("/api/admin/sync-log"));
            Assert.Equal(0, await s.Db(db => db.AdSyncLogs.CountAsync()));

            // In sso mode with OU A the run creates the account directly, still counted as
            // invited, and flags it for directory authentication.
            await Post("/api/admin/ad-config", AdConfig("sso", null, A));
            Assert.Equal(1, (int)(await Stored("/api/admin/ad-sync/run"))["invited"]!);
            var bernd = await s.Db(db => db.Users.AsNoTracking().SingleAsync(u => u.Email == "bernd.berg@firma.local"));
            Assert.Equal((true, true, "bberg"), (bernd.AdAuth, bernd.AdManaged, bernd.AdSamAccountName));
            // The directory login takes the account name in the email field and answers with the
            // account's email address.
            var login = await s.Post("/api/auth/ad-login", new { email = "bberg", password = FakeDirectoryService.TestPassword }, null, 2);
            Assert.Equal((OK, "bernd.berg@firma.local"), (login.Status, Str(login.Json!["email"])));
            // A wrong directory password gives 401.
            Assert.Equal(Unauthorized, await s.Status("/api/auth/ad-login", new { email = "bberg", password = "falsch" }, null, 2));
        }
        finally
        {
            // KeepSettings only restores settings, so the invitation and the admin account made
            // here are removed by hand.
            await s.Db(db => db.Invitations.Where(i => i.Email == "clara.chef@firma.local").ExecuteDeleteAsync());
            await s.Db(db => db.Users.Where(u => u.Id == boss.Id).ExecuteDeleteAsync());
        }
    }

    [Fact]
    public async Task Schedules_CreateClampUpdateListDelete_DueOneRunBySyncService()
    {
        // The directory keys are merged with the backup keys, since the schedule also writes a
        // backup before its run.
        await using var _ = await KeepSettings([.. AdKeys, "Backup:Path", "Backup:Retention"]);
        object Req(int h, int m) => new { matchAttribute = "mail", direction = "import", createUsers = true, backupBeforeRun = true, intervalHours = h, intervalMinutes = m, ousCsv = B };
        // Created with 0 hours and 99 minutes, the response shows hours raised to 1 and minutes
        // capped at 59.
        var created = await Post("/api/admin/ad-schedules", Req(0, 99));
        var id = Str(created["id"]);
        Assert.Equal((1, 59), ((int)created["intervalHours"]!, (int)created["intervalMinutes"]!));
        // An update to 999 hours is stored as 672 hours, which the listing must show.
        Assert.Equal(OK, (await Send(HttpMethod.Put, $"/api/admin/ad-schedules/{id}", Req(999, 5))).StatusCode);
        Assert.Contains((await Get("/api/admin/ad-schedules")).AsArray(), x => Str(x!["id"]) == id && (int)x["intervalHours"]! == 672);

        // Invite mode on OU B gives the due run one invitation to create.
        await Post("/api/admin/ad-config", AdConfig("invite", null, B));
        // Retention 1 means the backup made before the run must prune the older placeholder file.
        Assert.Equal(NoContent, await Status("/api/admin/backup-settings", new { retention = 1 }));
        // An empty placeholder file named like a backup with the earliest possible timestamp, so
        // it is the oldest one.
        await File.WriteAllTextAsync(Path.Combine(Directory.CreateDirectory(Path.Combine(s.Dir, "backups")).FullName, "passwortsafe-00000000-000000-000.db"), "");
        // Setting NextRunAt a minute into the past makes the schedule due for the next check.
        await s.Db(db => db.AdSyncSchedules.Where(x => x.Id == Guid.Parse(id)).ExecuteUpdateAsync(u => u.SetProperty(x => x.NextRunAt, DateTimeOffset.UtcNow.AddMinutes(-1))));
        try
        {
            // der gehostete SyncService prüft minütlich
            for (var t = 0; t < 70 && await s.Db(db => db.AdSyncSchedules.AnyAsync(x => x.Id == Guid.Parse(id) && x.LastRunAt == null)); t++) await Task.Delay(1000);
            // The scheduled run invited the user from OU B.
            Assert.True(await s.Db(db => db.Invitations.AnyAsync(i => i.Email == "clara.chef@firma.local")));
            // Only one backup file is left and it is not the placeholder, so the backup ran first
            // and applied the retention.
            Assert.DoesNotContain("-00000000-", Assert.Single(Directory.GetFiles(Path.Combine(s.Dir, "backups"))));   // Sicherung davor, mit Aufbewahrung
            var next = await s.Db(db => db.AdSyncSchedules.Where(x => x.Id == Guid.Parse(id)).Select(x => x.NextRunAt).SingleAsync());
            // The next run lies one interval of 672 hours ahead; comparing against 671 hours
            // leaves room for the time the run took.
            Assert.True(next > DateTimeOffset.UtcNow.AddHours(671));
        }
        finally { await s.Db(db => db.Invitations.Where(i => i.Email == "clara.chef@firma.local").ExecuteDeleteAsync()); }
        // The first delete succeeds and the second finds nothing, giving 404.
        Assert.Equal((OK, NotFound), (await Delete($"/api/admin/ad-schedules/{id}"), await Delete($"/api/admin/ad-schedules/{id}")));
        }

    [Fact]
    public async Task Greylist_ListDelete_EachActionTakesEffect_UnknownRefused()
    {
        User owner = await s.AddUser(), target = await s.AddUser();
        // Five items with one hit each, one for every action tested below.
        var items = Enumerable.Range(0, 5).Select(i => new VaultItem { UserId = owner.Id, Name = "g" + i }).ToArray();
        var hits = items.Select(i => new GreylistedHit { VaultItemId = i.Id, Reason = "alt" }).ToArray();
        // An extra hit on item 0 serves only the delete test, so hit 0 stays available for the
        // move action.
        var extra = new GreylistedHit { VaultItemId = items[0].Id };
        // The spread puts items and hits into one call so they are saved together.
        await s.Add([.. items, .. hits, extra]);
        // The listing resolves each hit's item name and owner email.
        var listed = (await Get("/api/admin/ad-sync/greylist")).AsArray().Single(h => Str(h!["id"]) == hits[0].Id.ToString())!;
        Assert.Equal(("g0", owner.Email), (Str(listed["itemName"]), Str(listed["owner"])));
        // The first delete removes the hit; the second gets 404.
        Assert.Equal((NoContent, NotFound), (await Delete($"/api/admin/ad-sync/greylist/{extra.Id}"), await Delete($"/api/admin/ad-sync/greylist/{extra.Id}")));

        // Posts the named action for hit i, with an optional target vault for moves.
        Task<HttpStatusCode> Act(int i, string action, Guid? to = null) => Status($"/api/admin/greylist/{hits[i].Id}/action", new { action, targetVaultId = to, reason = "Test" });
        // A move without a target and an unknown action are both refused with 400.
        Assert.Equal((BadRequest, BadRequest), (await Act(0, "move"), await Act(0, "explode")));
        // Each action is applied to its own hit and each answers 200.
        Assert.Equal(new[] { OK, OK, OK, OK, OK }, new[] { await Act(0, "move", target.Id), await Act(1, "itemdelete"), await Act(2, "itemnuke"), await Act(3, "nuke"), await Act(4, "dismiss") });
        var left = await s.Db(db => db.VaultItems.AsNoTracking().Where(i => i.UserId == owner.Id || i.UserId == target.Id).ToDictionaryAsync(i => i.Id));
        // move gives the item to the target, itemdelete only sets DeletedAt, itemnuke and nuke
        // remove the row, and dismiss leaves the item untouched.
        Assert.Equal((target.Id, true, false, false, null), (left[items[0].Id].UserId, left[items[1].Id].DeletedAt != null, left.ContainsKey(items[2].Id), left.ContainsKey(items[3].Id), left[items[4].Id].DeletedAt));
        // At least one of the actions leaves a post addressed to the item owner.
        Assert.True(await s.Db(db => db.Posts.AnyAsync(p => p.ReceiverUserId == owner.Id)));
    }
}
