/*
 * Tests department sharing, the department and personal trash, and attachments, each acting as
 * freshly created users with their own tokens. Dept creates a department with a random name and
 * one membership per (user, write) pair, storing a key string built from the user's email so a
 * test can tell whose key came back. Send issues a raw request with any token and an optional
 * HttpContent, for DELETE calls and binary uploads.
 */
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using PasswortSafe.Server.Data;
using Xunit;
using static System.Net.HttpStatusCode;

namespace PasswortSafe.Tests.Server;

/// <summary>Abteilungs-Freigaben, Abteilungs- und persönlicher Papierkorb, Anhänge (Program.DepartmentShareRoutes.cs, Program.DepartmentTrash*.cs, Program.Attachment*.cs, Program.DtoMappings.cs).</summary>
[Collection(ServerCollection.Name)]
public sealed class DepartmentShareTests(ServerFixture s)
{
    static string Str(JsonNode? n) => (string)n!;

    async Task<Department> Dept(params (User U, bool Write)[] members)
    {
        var d = new Department { Name = "D-" + Guid.NewGuid().ToString("N")[..6] };
        // The collection expression joins the department and its memberships into one Add call.
        await s.Add([d, .. members.Select(m => new DepartmentMembership { DepartmentId = d.Id, UserId = m.U.Id, EncryptedDepartmentKey = "env-" + m.U.Email, CanWrite = m.Write })]);
        return d;
    }

    async Task<HttpStatusCode> Send(HttpMethod m, string path, string token, HttpContent? body = null)
    {
        using var req = new HttpRequestMessage(m, path) { Content = body };
        req.Headers.Authorization = new("Bearer", token);
        // Only the status code is returned.
        return (await s.Http.SendAsync(req)).StatusCode;
    }

    [Fact]
    public async Task MyDepartments_AndItems_CreateUpdateList_MembersOnly()
    {
        User w = await s.AddUser(), r = await s.AddUser(), stranger = await s.AddUser();
        var d = await Dept((w, true), (r, false));
        // w also joins a second department with an empty key; the list below must still hold only
        // d.
        await s.Add(new DepartmentMembership { DepartmentId = (await Dept()).Id, UserId = w.Id, EncryptedDepartmentKey = "" });
        var my = (await s.Get("/api/departments/my", s.TokenFor(w))).Json!.AsArray();
        Assert.Equal((d.Id.ToString(), "env-" + w.Email, true, 1), (Str(my[0]!["departmentId"]), Str(my[0]!["encryptedDepartmentKey"]), (bool)my[0]!["canWrite"]!, my.Count));

        var item = Guid.NewGuid();
        // Fixed UTC dates let the test check which save's updatedAt was kept.
        object Save(string name, int day) => new { type = 1, name, data = "cipher-" + name, folderId = (string?)null, favorite = true, updatedAt = new DateTimeOffset(2030, 1, day, 0, 0, 0, TimeSpan.Zero) };
        // Saving to a new id creates the item; saving again to the same id updates it and returns
        // the second date.
        Assert.Equal(OK, await s.Status($"/api/departments/{d.Id}/items/{item}", Save("a", 1), s.TokenFor(w)));
        var saved = (await s.Post($"/api/departments/{d.Id}/items/{item}", Save("b", 2), s.TokenFor(w))).Json!;
        Assert.Equal((item.ToString(), 2), (Str(saved["id"]), DateTimeOffset.Parse(Str(saved["updatedAt"])).Day));
        var items = (await s.Get($"/api/departments/{d.Id}/items", s.TokenFor(r))).Json!.AsArray();
        // The reader sees the single updated item with its new name and data.
        Assert.Equal(("b", "cipher-b", 1), (Str(items[0]!["name"]), Str(items[0]!["data"]), items.Count));

        Assert.Equal(Forbidden, (await s.Get($"/api/departments/{d.Id}/items", s.TokenFor(stranger))).Status);
        // Neither the read-only member nor a stranger may write.
        Assert.Equal((Forbidden, Forbidden), (await s.Status($"/api/departments/{d.Id}/items/{item}", Save("x", 3), s.TokenFor(r)),
            await s.Status($"/api/departments/{d.Id}/items/{item}", Save("x", 3), s.TokenFor(stranger))));
    }

    [Fact]
    public async Task KeyRotation_EntriesAreTheNewMemberSet_ClearsTheRequest_WritersOnly()
    {
        User w = await s.AddUser(), gone = await s.AddUser(), reader = await s.AddUser(), added = await s.AddUser();
        var d = await Dept((w, true), (gone, false), (reader, false));
        // Marks the department as waiting for a key rotation.
        await s.Db(db => db.Departments.Where(x => x.Id == d.Id).ExecuteUpdateAsync(u => u.SetProperty(x => x.KeyRotationRequested, true)));
        // One entry per user, each with a new key string built from the email.
        object Req(params User[] us) => new { entries = us.Select(u => new { userId = u.Id, encryptedDepartmentKey = "new-" + u.Email }) };

        Assert.Equal(Forbidden, await s.Status($"/api/departments/{d.Id}/key", Req(reader), s.TokenFor(reader)));
        Assert.Equal(NotFound, await s.Status($"/api/departments/{Guid.NewGuid()}/key", Req(w), s.TokenFor(w)));
        // The new set leaves out gone and adds a user who was not a member.
        Assert.Equal(OK, await s.Status($"/api/departments/{d.Id}/key", Req(w, reader, added), s.TokenFor(w)));

        var dept = await s.Db(db => db.Departments.AsNoTracking().Include(x => x.Memberships).SingleAsync(x => x.Id == d.Id));
        // After one rotation KeyVersion is 1 and the rotation request is cleared.
        Assert.Equal((1, false), (dept.KeyVersion, dept.KeyRotationRequested));
        // Sorting by the key string makes the comparison independent of row order.
        var members = dept.Memberships.OrderBy(m => m.EncryptedDepartmentKey).Select(m => (m.UserId, m.EncryptedDepartmentKey, m.CanWrite));
        // gone is removed, added joins without write access, and existing members keep their
        // rights.
        Assert.Equal(new[] { (w.Id, "new-" + w.Email, true), (reader.Id, "new-" + reader.Email, false), (added.Id, "new-" + added.Email, false) }.OrderBy(m => m.Item2), members);
    }

    [Fact]
    public async Task DepartmentTrash_ListRestorePurgeEmpty_ReadOnlyAndStrangerRefused()
    {
        User w = await s.AddUser(), r = await s.AddUser(), stranger = await s.AddUser();
        var d = await Dept((w, true), (r, false));
        var del = DateTimeOffset.UtcNow.AddDays(-1);
        // The folder is live; inFolder sits in it, orphan points to a folder that does not exist
        // and was trashed an hour later, and purge and rest are plain trashed items.
        DepartmentItem folder = new() { DepartmentId = d.Id, Type = 5 },
            inFolder = new() { DepartmentId = d.Id, FolderId = folder.Id.ToString(), DeletedAt = del, DeletedByUserId = w.Id },
            orphan = new() { DepartmentId = d.Id, FolderId = Guid.NewGuid().ToString(), DeletedAt = del.AddHours(1) },
            purge = new() { DepartmentId = d.Id, DeletedAt = del }, rest = new() { DepartmentId = d.Id, DeletedAt = del };
        await s.Add(folder, inFolder, orphan, purge, rest);

        var list = (await s.Get($"/api/departments/{d.Id}/trash", s.TokenFor(r))).Json!.AsArray();
        // Four items are in the trash; orphan, the latest deletion, comes first.
        Assert.Equal((4, orphan.Id.ToString()), (list.Count, Str(list[0]!["id"])));
        // deletedBy is resolved to the deleting user's email.
        Assert.Equal(w.Email, Str(list.Single(x => Str(x!["id"]) == inFolder.Id.ToString())!["deletedBy"]));
        Assert.Equal(Forbidden, (await s.Get($"/api/departments/{d.Id}/trash", s.TokenFor(stranger))).Status);

        var ro = await s.Post($"/api/departments/{d.Id}/trash/restore", new { ids = new[] { inFolder.Id } }, s.TokenFor(r));
        // A read-only member may list but not restore; the message says so.
        Assert.Equal((Forbidden, true), (ro.Status, Str(ro.Json!["message"]).StartsWith("Nur-Lese-Zugriff")));
        // An empty id list and a null id list are both refused.
        Assert.Equal((BadRequest, BadRequest), (await s.Status($"/api/departments/{d.Id}/trash/restore", new { ids = Array.Empty<Guid>() }, s.TokenFor(w)),
            await s.Status($"/api/departments/{d.Id}/trash/purge", new { ids = (Guid[]?)null }, s.TokenFor(w))));

        var token = s.TokenFor(w);
        // Three ids give a count of 2, because the folder is not in the trash.
        Assert.Equal(2, (int)(await s.Post($"/api/departments/{d.Id}/trash/restore", new { ids = new[] { inFolder.Id, orphan.Id, folder.Id } }, token)).Json!["count"]!);
        var folders = await s.Db(db => db.DepartmentItems.Where(i => i.DeletedAt == null && i.DepartmentId == d.Id).ToDictionaryAsync(i => i.Id, i => i.FolderId));
        // inFolder keeps its folder, while orphan's missing folder is cleared to null.
        Assert.Equal((folder.Id.ToString(), null), (folders[inFolder.Id], folders[orphan.Id]));
        // Again only the trashed id is counted.
        Assert.Equal(1, (int)(await s.Post($"/api/departments/{d.Id}/trash/purge", new { ids = new[] { purge.Id, folder.Id } }, token)).Json!["count"]!);
        Assert.Equal(Forbidden, await Send(HttpMethod.Delete, $"/api/departments/{d.Id}/trash", s.TokenFor(r)));
        // Emptying the trash removes the remaining trashed item.
        Assert.Equal(OK, await Send(HttpMethod.Delete, $"/api/departments/{d.Id}/trash", token));
        // Left are the folder and the two restored items.
        Assert.Equal(new[] { folder.Id, inFolder.Id, orphan.Id }.Order(), (await s.Db(db => db.DepartmentItems.Where(i => i.DepartmentId == d.Id).Select(i => i.Id).ToListAsync())).Order());
    }

    [Fact]
    public async Task PersonalTrash_ListCleanupByIdsAndClear_OnlyOwnTrashedItems()
    {
        User u = await s.AddUser(), other = await s.AddUser();
        var t = DateTimeOffset.UtcNow.AddDays(-2);
        VaultItem live = new() { UserId = u.Id }, a = new() { UserId = u.Id, DeletedAt = t, DeleteReason = "weg" }, b = new() { UserId = u.Id, DeletedAt = t.AddDays(1) }, foreign = new() { UserId = other.Id, DeletedAt = t };
        await s.Add(live, a, b, foreign);
        var token = s.TokenFor(u);
        var list = (await s.Get("/api/vault/items/trash", token)).Json!.AsArray();
        // Two own trashed items; b, trashed later, comes first.
        Assert.Equal((2, b.Id.ToString()), (list.Count, Str(list[0]!["id"])));
        // purgeAt is the deletion time plus 90 days.
        Assert.Equal(("weg", 90.0), (Str(list[1]!["deleteReason"]), Math.Round((DateTimeOffset.Parse(Str(list[1]!["purgeAt"])) - t).TotalDays)));

        Assert.Equal(BadRequest, await s.Status("/api/cleanup-items-by-filename", new { ids = Array.Empty<Guid>() }, token));
        // Only a counts: live is not trashed and foreign belongs to another user.
        Assert.Equal(1, (int)(await s.Post("/api/cleanup-items-by-filename", new { ids = new[] { a.Id, live.Id, foreign.Id } }, token)).Json!["deleted"]!);
        // Clearing the trash removes b, the last trashed item.
        Assert.Equal(1, (int)(await s.Post("/api/clear-trash", null, token)).Json!["deleted"]!);
        // Only the live item and the other user's item remain.
        Assert.Equal(new[] { live.Id, foreign.Id }.Order(), (await s.Db(db => db.VaultItems.Where(i => i.Id == live.Id || i.Id == a.Id || i.Id == b.Id || i.Id == foreign.Id).Select(i => i.Id).ToListAsync())).Order());
    }

    [Fact]
    public async Task Attachments_UploadAndListOnOwnItem_TargetSizeAndEditionRefusals()
    {
        User u = await s.AddUser(), other = await s.AddUser();
        VaultItem mine = new() { UserId = u.Id }, foreign = new() { UserId = other.Id };
        var d = await Dept((u, true));
        var dItem = new DepartmentItem { DepartmentId = d.Id };
        await s.Add(mine, foreign, dItem);
        var token = s.TokenFor(u);
        // Uploads the raw bytes to the target in the query, with name, type and the body's length
        // as size.
        Task<HttpStatusCode> Up(string query, byte[] body) => Send(HttpMethod.Post, $"/api/attachments?{query}&name=n1&type=text/plain&size={body.Length}", token, new ByteArrayContent(body));

        Assert.Equal(OK, await Up($"vaultItemId={mine.Id}", "geheim"u8.ToArray()));
        var list = (await s.Get($"/api/attachments?vaultItemId={mine.Id}", token)).Json!.AsArray();
        Assert.Equal(("n1", "text/plain", 6L), (Str(list[0]!["encryptedName"]), Str(list[0]!["contentType"]), (long)list[0]!["size"]!));
        // The stored bytes equal the uploaded ones.
        Assert.Equal("geheim"u8.ToArray(), await s.Db(db => db.Attachments.Where(x => x.VaultItemId == mine.Id).Select(x => x.Data).SingleAsync()));

        // Two targets, no target, and a list without a target are each refused with 400.
        Assert.Equal((BadRequest, BadRequest, BadRequest), (await Up($"vaultItemId={mine.Id}&departmentItemId={dItem.Id}", [1]), await Up("x=1", [1]), (await s.Get("/api/attachments", token)).Status));
        // An empty body and one of 21,500,001 bytes are both refused.
        Assert.Equal((BadRequest, BadRequest), (await Up($"vaultItemId={mine.Id}", []), await Up($"vaultItemId={mine.Id}", new byte[21_500_001])));
        // Another user's item can neither take nor list attachments.
        Assert.Equal((Forbidden, Forbidden), (await Up($"vaultItemId={foreign.Id}", [1]), (await s.Get($"/api/attachments?vaultItemId={foreign.Id}", token)).Status));
        // Privat-Version: keine Anhänge an Abteilungseinträgen
        Assert.Equal((Forbidden, Forbidden), (await Up($"departmentItemId={dItem.Id}", [1]), (await s.Get($"/api/attachments?departmentItemId={dItem.Id}", token)).Status));
    }
}
