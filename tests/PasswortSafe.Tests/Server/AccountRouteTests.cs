/*
 * Runs the server's account, vault, department, invitation, send, branding and setup routes end to
 * end through the shared fixture `s`, which supplies the HTTP client, the admin token, database
 * access and user creation. Every request goes through Call; the Get/Put/Post/Del helpers fall
 * back to the fixture's admin token, so anonymous requests go through the fixture's own methods or
 * through Call directly. Tests that touch settings rows use Clear, which deletes the keys and
 * returns a disposable that puts the old rows back, so it must be held with await using. Mail
 * routes talk to a local SMTP process started by Smtp, and tests search its captured output for
 * the text of sent mails.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Security;
using PasswortSafe.Server.Services;
using Xunit;
using static System.Net.HttpStatusCode;
using static PasswortSafe.Tests.Server.ServerFixture;

namespace PasswortSafe.Tests.Server;

/// <summary>Routen aus Program.MapAccountRoutes. Mails gehen an aiosmtpd auf Loopback; Anmeldungen über Instanz 3.</summary>
[Collection(ServerCollection.Name)]
public sealed class AccountRouteTests(ServerFixture s)
{
    /// <summary>
    /// An HttpContent body (multipart, raw bytes) is sent unchanged, null sends no content, and
    /// anything else is serialized as JSON. The response is parsed only when its text is non-empty,
    /// so a 204 NoContent yields Json null; a non-JSON body such as HTML would make JsonNode.Parse
    /// throw, so pages are fetched with the raw client instead.
    /// </summary>
    async Task<Reply> Call(HttpMethod m, string path, object? body = null, string? token = null, HttpClient? http = null)
    {
        using var req = new HttpRequestMessage(m, path) { Content = body as HttpContent ?? (body is null ? null : JsonContent.Create(body)) };
        // No Authorization header is added when token is null.
        if (token != null) req.Headers.Authorization = new("Bearer", token);
        using var res = await (http ?? s.Http).SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        return new(res.StatusCode, text.Length > 0 ? JsonNode.Parse(text) : null);
    }
    /// <summary>
    /// The Put, Del, Post and Get wrappers pass t ?? s.Token, so an explicit null still sends the
    /// admin token.
    /// </summary>
    Task<Reply> Put(string p, object? b, string? t = null) => Call(HttpMethod.Put, p, b, t ?? s.Token);
    Task<Reply> Del(string p, string? t = null) => Call(HttpMethod.Delete, p, null, t ?? s.Token);
    /// <summary>
    /// A null body becomes an empty object, so the route always receives the JSON `{}` rather than
    /// no content.
    /// </summary>
    Task<Reply> Post(string p, object? b = null, string? t = null) => Call(HttpMethod.Post, p, b ?? new { }, t ?? s.Token);
    /// <summary>
    /// The S variants return only the status code, for assertions that ignore the body.
    /// </summary>
    async Task<HttpStatusCode> PostS(string p, object? b = null, string? t = null) => (await Post(p, b, t)).Status;
    async Task<HttpStatusCode> PutS(string p, object? b, string? t = null) => (await Put(p, b, t)).Status;
    async Task<HttpStatusCode> DelS(string p, string? t = null) => (await Del(p, t)).Status;
    Task<Reply> Get(string p, string? t = null) => Call(HttpMethod.Get, p, null, t ?? s.Token);
    /// <summary>Entfernt die Einstellungen; beim Dispose kehren die alten Zeilen zurück.</summary>
    async Task<IAsyncDisposable> Clear(params string[] keys)
    {
        // AsNoTracking keeps the snapshot detached, so the same entities can be added again in a
        // later context after their rows are deleted.
        var old = await s.Db(db => db.Settings.AsNoTracking().Where(e => keys.Contains(e.Key)).ToListAsync());
        // The removal is saved on its own before the rows are added, so an insert never runs while
        // rows with the same keys still exist.
        Task<int> Reset(List<Setting> rows) => s.Db(async db =>
        {
            db.Settings.RemoveRange(db.Settings.Where(e => keys.Contains(e.Key)));
            await db.SaveChangesAsync();
            db.Settings.AddRange(rows);
            return await db.SaveChangesAsync();
        });
        // An empty list means this call only deletes the keys.
        await Reset([]);
        // On dispose the restore also deletes anything the test wrote under these keys, for
        // example through Set, before putting the snapshot back.
        return new After(() => Reset(old));
    }
    /// <summary>
    /// Set inserts a row and does not update one, so it is called only after Clear has removed that
    /// key.
    /// </summary>
    Task<int> Set(string key, string value) => s.Db(db => { db.Settings.Add(new Setting { Key = key, Value = value }); return db.SaveChangesAsync(); });
    sealed class After(Func<Task> f) : IAsyncDisposable { public async ValueTask DisposeAsync() => await f(); }
    /// <summary>
    /// Reads the "id" field of the reply as a string; a reply without it throws.
    /// </summary>
    static async Task<string> Id(Task<Reply> r) => (string)(await r).Json!["id"]!;
    const string V = "/api/vault/items";
    static object Ids(string id) => new { ids = new[] { id } };
    /// <summary>
    /// Type 1 is the default; the tests pass type 5 for entries whose ids they later use as
    /// folderId.
    /// </summary>
    static object Item(string name, int type = 1, string? folderId = null) => new { type, name, data = "enc", folderId, favorite = false };

    /// <summary>aiosmtpd auf Loopback; die Mail-Einstellungen zeigen auf ihn bis zum Dispose.</summary>
    sealed class Smtp : IAsyncDisposable
    {
        /// <summary>
        /// Output arrives on a background thread through OutputDataReceived, so every read and
        /// write of the buffer locks it.
        /// </summary>
        readonly System.Text.StringBuilder _out = new();
        /// <summary>
        /// Set by the object initializer in Start before the instance is used.
        /// </summary>
        IAsyncDisposable _undo = null!;
        /// <summary>
        /// The port is chosen before the process starts and is passed to it on the command line.
        /// </summary>
        public readonly int Port = FreePort();
        readonly Process _p;
        Smtp()
        {
            // With -u Python does not buffer output, so each received message shows up in the
            // captured output right away.
            _p = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-u -m aiosmtpd -n -l 127.0.0.1:{Port}") { RedirectStandardOutput = true })!;
            _p.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            _p.BeginOutputReadLine();
        }
        /// <summary>
        /// The Email settings are cleared first, so disposing restores whatever they held before.
        /// The loop then tries to connect every 100 ms, up to 100 times, until the process accepts
        /// connections.
        /// </summary>
        public static async Task<Smtp> Start(AccountRouteTests t, bool configure = true)
        {
            var m = new Smtp { _undo = await t.Clear("Email:Server", "Email:Port", "Email:User", "Email:Password", "Email:Ssl", "Email:SenderMail", "Email:SenderName") };
            for (var i = 0; i < 100; i++)
                try { using var c = new TcpClient(); await c.ConnectAsync(IPAddress.Loopback, m.Port); break; }
                catch (SocketException) { await Task.Delay(100); }
            // Only server and port are written; with configure false the settings stay empty, so a
            // test can fill them through the setup routes.
            if (configure) { await t.Set("Email:Server", "127.0.0.1"); await t.Set("Email:Port", m.Port.ToString()); }
            return m;
        }
        /// <summary>
        /// Each base64 body is found by its "Encoding: base64" line, any further header lines and
        /// the blank line, and is replaced with its UTF-8 text so tests can search for plain words.
        /// Convert.FromBase64String skips the line breaks inside the match.
        /// </summary>
        public string Mails { get { lock (_out) return Regex.Replace(_out.ToString(), @"Encoding: base64\n(?:[^\n]+\n)*\n([A-Za-z0-9+/=\n]+)", m => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[1].Value))); } }
        public async Task<string> WaitFor(string text)
        {
            // Polls up to 50 times at 100 ms and returns the output either way; the caller's
            // Assert.Contains decides the outcome.
            for (var i = 0; i < 50 && !Mails.Contains(text); i++) await Task.Delay(100);
            return Mails;
        }
        public async ValueTask DisposeAsync()
        {
            // Kill(true) ends the whole process tree. The mail settings are restored only after
            // the process has exited.
            _p.Kill(true);
            await _p.WaitForExitAsync();
            await _undo.DisposeAsync();
        }
    }

    [Fact]
    public async Task Setup_MailSettingsTestMailAndCompletion()
    {
        // The SMTP process starts without writing mail settings, so the setup routes are the only
        // way they get set in this test.
        await using var smtp = await Smtp.Start(this, configure: false);
        await using var _ = await Clear("Setup:Complete");
        await using var keep = await s.KeepAdmin();
        // The tuple is (isComplete, hasAdmin, hasMail): not complete, an admin exists, no mail
        // yet.
        Assert.Equal((false, true, false), await Status());
        Assert.Equal(Conflict, await PostS("/api/setup/complete"));   // ein Administrator besteht schon

        // After the admin flag is cleared, completion is refused with the code "mail_missing"
        // until mail settings exist.
        await s.Admin(u => u.IsAdmin = false);
        Assert.Equal("mail_missing", (string)(await Post("/api/setup/complete")).Json!["code"]!);
        // The first post sends a padded server and a password; the second sends no password. The
        // GET that follows shows the server trimmed and hasPassword still true, so leaving the
        // password out keeps the stored one.
        await Post("/api/setup/mail-settings", new { server = " 127.0.0.1 ", port = smtp.Port, password = "geheim", ssl = false, senderMail = "pc@passcircle.test" });
        await Post("/api/setup/mail-settings", new { server = "127.0.0.1", port = smtp.Port, ssl = false, senderMail = "pc@passcircle.test" });
        var mail = (await Get("/api/setup/mail-settings")).Json!;
        Assert.Equal(("127.0.0.1", smtp.Port, true), ((string)mail["server"]!, (int)mail["port"]!, (bool)mail["hasPassword"]!));

        // The test mail goes through the settings just saved, so reaching the local server proves
        // both port and server were stored.
        Assert.True((bool)(await Post("/api/setup/test-email", new { to = "ziel@passcircle.test" })).Json!["ok"]!);
        Assert.Contains("Test-E-Mail", await smtp.WaitFor("Test-E-Mail"));

        // Completion now succeeds and the status becomes complete, no admin (the flag was cleared
        // above) and mail configured; a second completion is a Conflict.
        Assert.Equal(NoContent, await PostS("/api/setup/complete"));
        Assert.Equal((true, false, true), await Status());
        Assert.Equal(Conflict, await PostS("/api/setup/complete"));
        // abgeschlossen: Mail-Einstellungen nur noch für Administratoren
        Assert.Equal((Forbidden, Forbidden, OK), ((await s.Get("/api/setup/mail-settings")).Status, await s.Status("/api/setup/mail-settings", new { server = "x" }), (await Get("/api/setup/mail-settings")).Status));

        // Reads the public status route through the fixture's own client.
        async Task<(bool, bool, bool)> Status()
        {
            var j = (await s.Get("/api/setup/status")).Json!;
            return ((bool)j["isComplete"]!, (bool)j["hasAdmin"]!, (bool)j["hasMail"]!);
        }
    }

    [Fact]
    public async Task Session_RefreshLogoutAndPasswordChange()
    {
        await using var keep = await s.KeepAdmin();
        // Logs in through the fixture and keeps only the refresh token.
        async Task<string> Login(string hash) => (string)(await s.Post("/api/auth/login", new { email = Email, masterPasswordHash = hash }, null, 3)).Json!["refreshToken"]!;
        Task<HttpStatusCode> Refresh(string r) => PostS("/api/auth/refresh", new { refreshToken = r });

        var r1 = await Login(Hash);
        // A refresh yields a new access token that the settings route accepts.
        var fresh = (string)(await Post("/api/auth/refresh", new { refreshToken = r1 })).Json!["token"]!;
        Assert.Equal(OK, (await Get("/api/user-settings", fresh)).Status);
        await s.Admin(u => u.IsAdmin = false);   // herabgestuft
        // While the account is not an admin the refresh is refused with Unauthorized, and the same
        // token works again once the flag is back, as the logout below shows.
        Assert.Equal(Unauthorized, await Refresh(r1));
        await s.Admin(u => u.IsAdmin = true);
        Assert.Equal(NoContent, await PostS("/api/auth/logout", new { refreshToken = r1 }));
        // After logout the same token gets BadRequest, not Unauthorized.
        Assert.Equal(BadRequest, await Refresh(r1));

        var r2 = await Login(Hash);
        // Other requests are built from this one with `with`, changing one field at a time.
        var change = new { currentMasterPasswordHash = "falsch", newMasterPasswordHash = "neu-hash", newProtectedSymmetricKey = "psk2", kdfIterations = 700_000 };
        Assert.Equal(BadRequest, await PostS("/api/auth/login-change-password", change));
        // The correct current hash with an empty new protected key is still rejected.
        Assert.Equal(BadRequest, await PostS("/api/auth/login-change-password", change with { currentMasterPasswordHash = Hash, newProtectedSymmetricKey = "" }));
        Assert.Equal(NoContent, await PostS("/api/auth/login-change-password", change with { currentMasterPasswordHash = Hash }));
        // A successful password change revokes refresh tokens issued before it.
        Assert.Equal(BadRequest, await Refresh(r2));   // Refresh-Token widerrufen
        // Logging in with the new hash returns the new protected key sent in the change.
        Assert.Equal("psk2", (string)(await s.Post("/api/auth/login", new { email = Email, masterPasswordHash = "neu-hash" }, null, 3)).Json!["protectedSymmetricKey"]!);
    }

    [Fact]
    public async Task Account_KeysNameRecoveryKeyAndTwoFactorByMailCodeOrRecoveryKey()
    {
        var u = await s.AddUser();
        var t = s.TokenFor(u);
        Assert.Equal(NoContent, await PostS("/api/auth/set-keys", new { publicKey = "pub", protectedPrivateKey = "priv" }, t));
        // Keys can be set only once; a second set-keys is a Conflict and the stored key stays
        // "pub".
        Assert.Equal(Conflict, await PostS("/api/auth/set-keys", new { publicKey = "pub2", protectedPrivateKey = "priv2" }, t));
        // The stored name is trimmed, as the database check below shows.
        Assert.Equal(NoContent, await PostS("/api/auth/name", new { name = " Erika " }, t));
        var row = await s.Db(db => db.Users.AsNoTracking().SingleAsync(x => x.Id == u.Id));
        Assert.Equal(("pub", "Erika"), (row.PublicKey, row.Name));

        const string key = "wiederherstellung-0123";
        // Users from AddUser accept "pw" as master password hash; a wrong hash and the
        // four-character key are rejected, the 22-character key is accepted.
        Assert.Equal(BadRequest, await PostS("/api/auth/recovery/set", new { masterPasswordHash = "falsch", recoveryKey = key }, t));
        Assert.Equal(BadRequest, await PostS("/api/auth/recovery/set", new { masterPasswordHash = "pw", recoveryKey = "kurz" }, t));
        Assert.Equal(NoContent, await PostS("/api/auth/recovery/set", new { masterPasswordHash = "pw", recoveryKey = key }, t));
        Assert.True((bool)(await Get("/api/auth/recovery/status", t)).Json!["hasRecoveryCode"]!);
        // The recovery key must match exactly; one extra character gets BadRequest.
        Assert.Equal(BadRequest, await PostS("/api/auth/login-2fa", new { recoveryKey = key + "x" }, t));
        Assert.Equal(OK, await PostS("/api/auth/login-2fa", new { recoveryKey = key }, t));

        Assert.Equal(BadRequest, await PostS("/api/auth/login-2fa/recovery/start", null, t));   // kein Mailserver
        await using var smtp = await Smtp.Start(this);
        // Earlier mails in the same output also match CodeMail, so the count is taken first and
        // the loop waits, up to about 5 seconds, for a new match before returning the 6 digits of
        // the last one.
        async Task<string> MailCode()
        {
            var before = Regex.Matches(smtp.Mails, CodeMail).Count;
            Assert.Equal(NoContent, await PostS("/api/auth/login-2fa/recovery/start", null, t));
            for (var i = 0; i < 50 && Regex.Matches(smtp.Mails, CodeMail).Count == before; i++) await Task.Delay(100);
            return Regex.Matches(smtp.Mails, CodeMail)[^1].Groups[1].Value;
        }
        Task<Reply> Verify(string code) => Post("/api/auth/2fa/verify", new { code }, t);
        var code = await MailCode();
        Assert.Equal(BadRequest, (await Verify(WrongCode(code))).Status);
        Assert.Equal(OK, (await Verify(code)).Status);
        // A code works only once.
        Assert.Equal(BadRequest, (await Verify(code)).Status);   // verbraucht
        code = await MailCode();
        Assert.Equal(OK, await PostS("/api/auth/login-2fa", new { code }, t));
        code = await MailCode();
        // The five wrong attempts use up the code, so the right one is refused afterwards.
        for (var i = 0; i < 5; i++) await Verify(WrongCode(code));
        Assert.Equal(BadRequest, (await Verify(code)).Status);   // nach fünf Fehlversuchen verworfen
    }

    const string CodeMail = @"Bestätigungscode lautet: (\d{6})";
    /// <summary>
    /// Adds one and wraps modulo 1,000,000 with zero padding, so the result always differs:
    /// "041236" gives "041237", and "999999" gives "000000".
    /// </summary>
    static string WrongCode(string code) => ((int.Parse(code) + 1) % 1_000_000).ToString("D6");

    [Fact]
    public async Task VaultItems_LifeCycle()
    {
        // A second user whose token is used to show that another user's items cannot be reached.
        var other = s.TokenFor(await s.AddUser());
        string fid = await Id(Post(V, Item("Ordner", 5))), id = await Id(Post(V, Item("Mail")));
        async Task<string[]> List() => (await Get(V)).Json!.AsArray().Select(i => (string)i!["id"]!).ToArray();
        Assert.Contains(id, await List());

        Assert.Equal("Mail 2", (string)(await Put(V + $"/{id}", Item("Mail 2"))).Json!["name"]!);
        // Another user's item gives NotFound, not Forbidden.
        Assert.Equal(NotFound, await PutS(V + $"/{id}", Item("fremd"), other));
        Assert.Equal(fid, (string)(await Put(V + $"/{id}/move", new { folderId = fid })).Json!["folderId"]!);

        // The folder is trashed first, so the item's later restore finds its folder in the trash.
        Assert.Equal(1, (int)(await Post(V + "/trash", Ids(fid))).Json!["trashed"]!);
        Assert.Equal(1, (int)(await Post(V + "/trash", Ids(id))).Json!["trashed"]!);
        Assert.DoesNotContain(id, await List());
        // Trashed items disappear from the list and cannot be updated.
        Assert.Equal(NotFound, await PutS(V + $"/{id}", Item("x")));
        // A single restore returns the item with folderId null because its folder is still
        // trashed.
        Assert.Null((await Post(V + $"/{id}/restore")).Json!["folderId"]);   // Ordner im Papierkorb: oberste Ebene
        Assert.Contains(id, await List());

        await Post(V + "/trash", Ids(id));
        Assert.Equal(1, (int)(await Post(V + "/restore", Ids(id))).Json!["count"]!);
        // Delete works only on trashed items, so deleting a live item reports 0.
        Assert.Equal(0, (int)(await Post(V + "/delete", Ids(id))).Json!["deleted"]!);   // nur aus dem Papierkorb
        await Post(V + "/trash", Ids(id));
        Assert.Equal(1, (int)(await Post(V + "/delete", Ids(id))).Json!["deleted"]!);
        Assert.Equal(NoContent, await DelS(V + "/trash"));
        // Emptying the trash leaves no admin item with DeletedAt set, which includes the trashed
        // folder.
        Assert.False(await s.Db(db => db.VaultItems.AnyAsync(i => i.UserId == s.AdminId && i.DeletedAt != null)));
    }

    [Fact]
    public async Task Departments_MembersKeysRolesAndItems()
    {
        var u = await s.AddUser();
        string t = s.TokenFor(u), outsider = s.TokenFor(await s.AddUser());
        // A normal user cannot create a department; the admin can.
        Assert.Equal(Forbidden, await PostS("/api/departments", new { name = "X" }, t));
        var d = await Id(Post("/api/departments", new { name = "Technik" }));
        var D = "/api/departments/" + d;
        Assert.Equal(NoContent, await PostS(D + "/rename", new { name = "IT" }));

        // Adding a member creates a pending invitation that stays listed until finalize-key stores
        // the encrypted department key; a second finalize is a Conflict.
        Assert.Equal(NoContent, await PostS(D + "/members", new { userId = u.Id }));
        Assert.Contains((await Get("/api/invitations/pending")).Json!.AsArray(), p => (Guid)p!["userId"]! == u.Id);
        // Before a role is set, a member can read but not create items.
        Assert.Equal(Forbidden, await PostS(D + "/items", Item("a"), t));   // nur lesen
        Assert.Equal(NoContent, await PostS($"{D}/members/{u.Id}/finalize-key", new { encryptedDepartmentKey = "k" }));
        Assert.Equal(Conflict, await PostS($"{D}/members/{u.Id}/finalize-key", new { encryptedDepartmentKey = "k" }));
        Assert.DoesNotContain((await Get("/api/invitations/pending")).Json!.AsArray(), p => (Guid)p!["userId"]! == u.Id);

        // The department is not listed as managed by the member until canWrite is granted.
        Assert.Empty((await Get("/api/departments/managed", t)).Json!.AsArray());
        // The null token falls back to the admin token, so the admin sets the role.
        Assert.Equal(NoContent, await PostS($"{D}/members/{u.Id}/role", new { canWrite = true }, null));
        var folder = await Id(Post(D + "/items", Item("Ordner", 5), t));
        var item = await Id(Post(D + "/items", Item("Router"), t));
        Assert.Equal("Router 2", (string)(await Put($"{D}/items/{item}", Item("Router 2"), t)).Json!["name"]!);
        Assert.Equal(folder, (string)(await Put($"{D}/items/{item}/move", new { folderId = folder }, t)).Json!["folderId"]!);
        // Moving an item into an id that is not a folder, here the item itself, is rejected.
        Assert.Equal(BadRequest, await PutS($"{D}/items/{item}/move", new { folderId = item }, t));
        Assert.Equal(1, (int)(await Post(D + "/items/trash", Ids(item), t)).Json!["trashed"]!);

        var managed = (await Get("/api/departments/managed", t)).Json!.AsArray().Single()!;
        // Two entries were created and one was trashed, so itemCount is 1; memberCount is 1 for
        // the single member.
        Assert.Equal(("IT", 1, 1, false), ((string)managed["name"]!, (int)managed["memberCount"]!, (int)managed["itemCount"]!, (bool)managed["keyRotationRequested"]!));
        Assert.Equal(Forbidden, await PostS(D + "/request-key-rotation", null, outsider));
        // A member may ask for key rotation and an outsider may not; the flag is then set in the
        // database.
        Assert.Equal(NoContent, await PostS(D + "/request-key-rotation", null, t));
        Assert.True(await s.Db(db => db.Departments.Where(x => x.Id == Guid.Parse(d)).Select(x => x.KeyRotationRequested).SingleAsync()));

        Assert.Equal(NoContent, await PostS($"{D}/revoke/{u.Id}"));
        Assert.Equal(NoContent, await DelS(D));
        // Deleting the department also removes its items.
        Assert.False(await s.Db(db => db.DepartmentItems.AnyAsync(i => i.DepartmentId == Guid.Parse(d))));
    }

    [Fact]
    public async Task Invitations_CreateListGetDelete()
    {
        var u = await s.AddUser();
        var d = (Guid)(await Post("/api/departments", new { name = "Einladung" })).Json!["id"]!;
        var inv = new { email = " Neu@PassCircle.test ", name = "Neu", departmentIds = new[] { d } };
        // An email that already belongs to a user cannot be invited.
        Assert.Equal(Conflict, await PostS("/api/invitations", new { email = u.Email }));
        var token = (string)(await Post("/api/invitations", inv)).Json!["token"]!;
        // Sending the same invitation twice is a Conflict.
        Assert.Equal(Conflict, await PostS("/api/invitations", inv));

        Assert.Contains((await Get("/api/invitations")).Json!.AsArray(), i => (string)i!["token"]! == token);
        var got = (await s.Get($"/api/invitations/{token}")).Json!;
        // The stored address is trimmed and lowercased; the department ids are returned as sent.
        Assert.Equal(("neu@passcircle.test", d), ((string)got["email"]!, (Guid)got["departmentIds"]![0]!));
        Assert.Equal(NoContent, await DelS($"/api/invitations/{token}"));
        Assert.Equal(NotFound, (await s.Get($"/api/invitations/{token}")).Status);
    }

    [Fact]
    public async Task Sends_CreateListMailDeleteWithDefaultExpiry()
    {
        var other = s.TokenFor(await s.AddUser());
        await using (await Clear("Send:DefaultExpiryHours"))
        {
            await Set("Send:DefaultExpiryHours", "48");
            // GET on /api/sends returns the default expiry hours as a bare number.
            Assert.Equal(48, (int)(await Get("/api/sends")).Json!);
            var made = (await Post("/api/sends", new { data = "geheim" })).Json!;
            // Without expiresInHours a send expires after the default: createdAt plus 48 hours.
            Assert.Equal(TimeSpan.FromHours(48), (DateTimeOffset)made["expiresAt"]! - (DateTimeOffset)made["createdAt"]!);
        }
        // Leaving the block restores the earlier default; 721 hours is rejected while 1 hour is
        // accepted.
        Assert.Equal(BadRequest, await PostS("/api/sends", new { data = "x", expiresInHours = 721 }));
        var id = await Id(Post("/api/sends", new { data = "geheim", expiresInHours = 1 }));
        Assert.Contains((await Get("/api/sends/all")).Json!.AsArray(), x => (string)x!["id"]! == id);

        var link = $"https://pc.test/send/{id}#schluessel";
        // Without a mail server, mailing the send is refused.
        Assert.Equal(BadRequest, await PostS($"/api/sends/{id}/email", new { email = "an@passcircle.test", link }));   // kein Mailserver
        await using (var smtp = await Smtp.Start(this))
        {
            // The link must refer to this send's id; a link to another path is rejected, and the
            // fragment after # is kept in the mail.
            Assert.Equal(BadRequest, await PostS($"/api/sends/{id}/email", new { email = "an@passcircle.test", link = "https://pc.test/send/fremd" }));
            Assert.Equal(NoContent, await PostS($"/api/sends/{id}/email", new { email = "an@passcircle.test", link }));
            Assert.Contains(link, await smtp.WaitFor(link));
        }
        // Another user gets NotFound for this send; the owner deletes it.
        Assert.Equal(NotFound, await DelS($"/api/sends/{id}", other));
        Assert.Equal(NoContent, await DelS($"/api/sends/{id}"));
    }

    [Fact]
    public async Task UserSettingsPostsAuditsAndAnalytics()
    {
        var u = await s.AddUser();
        var t = s.TokenFor(u);
        // A new user starts with no settings.
        Assert.Empty((await Get("/api/user-settings", t)).Json!["values"]!.AsObject());
        await Put("/api/user-settings", new { values = new Dictionary<string, string> { ["theme"] = "dunkel" } }, t);
        // A 65-character key is rejected, and the earlier value stays stored.
        Assert.Equal(BadRequest, await PutS("/api/user-settings", new { values = new Dictionary<string, string> { [new string('k', 65)] = "x" } }, t));
        Assert.Equal("dunkel", (string)(await Get("/api/user-settings", t)).Json!["values"]!["theme"]!);

        var post = new Post { UserId = s.AdminId, ReceiverUserId = u.Id, ItemId = Guid.NewGuid(), Title = "Eintrag entfernt", Text = "Hinweis" };
        var now = DateTimeOffset.UtcNow;
        // The "gilt" audit spans now (from one hour ago to one hour ahead), while "abgelaufen"
        // ended two hours ago; only the first is listed below.
        UserAudit Audit(string summary, int fromH, int toH) => new()
        { ReceiverId = u.Id, SenderId = s.AdminId, Summary = summary, AtFrom = now.AddHours(fromH), AtTo = now.AddHours(toH), KeyboxItem = new(1, "n", "d", null, false, now, now) };
        await s.Add(post, Audit("gilt", -1, 1), Audit("abgelaufen", -3, -2));
        Assert.Equal("Eintrag entfernt", (string)(await Get("/api/posts", t)).Json![0]!["title"]!);
        Assert.Equal(NoContent, await PostS($"/api/posts/{post.Id}/reply", new { text = "Danke" }, t));
        // The reply reaches the admin as a post titled "Re: " plus the original title.
        Assert.Contains((await Get("/api/posts")).Json!.AsArray(), p => (string)p!["title"]! == "Re: Eintrag entfernt" && (string)p["text"]! == "Danke");
        // The receiver can delete the post addressed to them.
        Assert.Equal(NoContent, await DelS($"/api/posts/{post.Id}", t));
        Assert.Equal("gilt", (string)(await Get("/api/audits", t)).Json!.AsArray().Single()!["summary"]!);

        // Two items are created and one is trashed, so analytics reports 1 item and 1 trashed.
        await Post(V, Item("i"), t);
        await Post(V + "/trash", Ids(await Id(Post(V, Item("i"), t))), t);
        await Post("/api/sends", new { data = "x" }, t);
        // The send inserted with an expiry in the past is not counted, so of two sends only 1 is
        // reported.
        await s.Add(new SecureSend { UserId = u.Id, Data = "alt", ExpiresAt = now.AddHours(-1) });
        var a = (await Get("/api/analytics", t)).Json!;
        Assert.Equal((1, 1, 1, 0), ((int)a["items"]!, (int)a["trashed"]!, (int)a["sends"]!, (int)a["departments"]!));
    }

    [Fact]
    public async Task Branding_SetAndLogoUploadGetDelete()
    {
        // The collection expression prefixes each name with "Branding:" to form the cleared keys.
        await using var undo = await Clear([.. new[] { "FooterText", "PrivacyUrl", "HomepageUrl", "AccentColor", "CustomerName", "LogoDataUri" }.Select(k => "Branding:" + k)]);
        var set = new { footerText = " Muster ", privacyUrl = "https://muster.test/datenschutz", homepageUrl = (string?)null, accentColor = "#1a2b3c", customerName = "Muster AG" };
        // An accent colour that is not in the "#1a2b3c" form is rejected.
        Assert.Equal(BadRequest, await PutS("/api/admin/branding", set with { accentColor = "rot" }));
        Assert.Equal(NoContent, await PutS("/api/admin/branding", set));
        var b = (await s.Get("/api/branding")).Json!;
        // The public branding route returns the footer text trimmed.
        Assert.Equal(("Muster", "#1a2b3c", "Muster AG"), ((string)b["footerText"]!, (string)b["accentColor"]!, (string)b["customerName"]!));

        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
        // A non-admin gets Forbidden for the upload.
        Assert.Equal(Forbidden, (await Call(HttpMethod.Post, "/api/admin/branding-image", new ByteArrayContent(png), s.TokenFor(await s.AddUser()))).Status);
        // Raw bytes that are not a multipart form are rejected.
        Assert.Equal(BadRequest, (await Call(HttpMethod.Post, "/api/admin/branding-image", new ByteArrayContent("<svg/>"u8.ToArray()), s.Token)).Status);
        // The file goes in the multipart field "file"; afterwards it is served with type image/png
        // and the same bytes.
        var form = new MultipartFormDataContent { { new ByteArrayContent(png), "file", "logo.png" } };
        Assert.Equal(NoContent, (await Call(HttpMethod.Post, "/api/admin/branding-image", form, s.Token)).Status);
        using (var img = await s.Http.GetAsync("/api/branding/image"))
        {
            Assert.Equal("image/png", img.Content.Headers.ContentType!.MediaType);
            Assert.Equal(png, await img.Content.ReadAsByteArrayAsync());
        }
        Assert.Equal(NoContent, await DelS("/api/admin/branding-image"));
        // After deletion the image route gives NotFound.
        Assert.Equal(NotFound, (await s.Get("/api/branding/image")).Status);
    }

    /// <summary>Eigene Instanz: ihr HTTPS-Port nimmt Verbindungen an, ihr Web-Verzeichnis hat eine index.html.</summary>
    sealed class WebHost(int httpsPort, string webRoot, int feedPort) : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Runs in the Production environment with the given HTTPS port, a version feed URL on the
        /// fixture's feed port and the given web root.
        /// </summary>
        protected override void ConfigureWebHost(IWebHostBuilder b) => b.UseEnvironment("Production")
            .UseSetting("Server:HttpsPort", httpsPort.ToString()).UseSetting("Update:FeedUrl", $"http://127.0.0.1:{feedPort}/version.json")
            .UseSetting(WebHostDefaults.WebRootKey, webRoot);
    }

    [Fact]
    public async Task KeyFromOtp_HealthLicenseAndIndexFallback()
    {
        // Port 0 lets the system pick a free port, and the listener keeps it accepting connections
        // for the host's HTTPS port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        const string html = "<html>PassCircle-App</html>";
        var root = Directory.CreateTempSubdirectory("pc-www-").FullName;
        await File.WriteAllTextAsync(Path.Combine(root, "index.html"), html);
        await using var host = new WebHost(((IPEndPoint)listener.LocalEndpoint).Port, root, s.FeedPort);
        // Redirects are not followed, so a redirect would show up as its own status instead of the
        // target page.
        using var http = host.CreateClient(new() { BaseAddress = new Uri("https://localhost"), AllowAutoRedirect = false });
        try
        {
            // OtpHash holds the server hash of the OTP "246810"; the key returned for it must be
            // non-empty.
            var u = new User { Email = "otp@passcircle.test", Username = "otp-" + Guid.NewGuid(), OtpHash = new ServerPasswordHasher().Hash("246810"), KeyBytes = [7, 7, 7], Enabled = true, IsApproved = true };
            await s.Add(u);
            // The username is sent with a leading space and still matches.
            Task<Reply> GetKey(string otpCode, HttpClient? via = null) => Call(HttpMethod.Post, "/api/auth/get-key-from-otp", new { username = " " + u.Username, otpCode }, null, via ?? http);

            Assert.Equal(Forbidden, (await GetKey("246810", s.Http)).Status);   // eigener Port zu: ungesund
            // A wrong OTP is Unauthorized; a newly created GetKeyRateLimiterService then reports a
            // positive wait, and after the correct OTP it reports zero.
            Assert.Equal(Unauthorized, (await GetKey("000000")).Status);
            Assert.True(new GetKeyRateLimiterService().RetryAfterSeconds.value > 0);
            Assert.NotEmpty((string)(await GetKey("246810")).Json!["key"]!);
            Assert.Equal(0, new GetKeyRateLimiterService().RetryAfterSeconds.value);

            Assert.True((bool)(await Call(HttpMethod.Get, "/health", http: http)).Json!["ok"]!);
            Assert.Equal(Unauthorized, (await s.Post("/api/activate-license", new { licenseKey = "PC-GEFAELSCHT-0000" })).Status);
            // An unknown non-API path returns the web root's index.html, while an unknown /api
            // path stays NotFound.
            using var page = await http.GetAsync("/tresor/einstellungen");
            Assert.Equal((OK, html), (page.StatusCode, await page.Content.ReadAsStringAsync()));
            Assert.Equal(NotFound, (await http.GetAsync("/api/gibt-es-nicht")).StatusCode);
        }
        finally { listener.Stop(); Directory.Delete(root, true); }
    }
}
