using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using PasswortSafe.Server;
using PasswortSafe.Server.Config;
using PasswortSafe.Server.Data;
using PasswortSafe.Server.Services;
using PasswortSafe.Shared;

internal partial class Program
{
    /// <summary>Routen der Abteilungs-Freigaben, Papierkörbe und Anhänge.</summary>
    internal static void MapDepartmentShareRoutes(WebApplication app)
    {
        app.MapPost("/api/cleanup-items-by-filename", async (IdsRequest req, ClaimsPrincipal principal, AppDbContext db) =>
        {
            // Both null and an empty array are rejected, so the call never runs a query that matches
            // nothing.
            if (req.Ids == null || req.Ids.Length == 0)
                return Results.BadRequest(new { error = "Keine Einträge angegeben." });

            var userId = principal.UserId();
            // Only the caller's own items that are already in the trash match; other ids in the request
            // are skipped silently.
            var toDelete = await db.VaultItems
                .Where(i => i.UserId == userId && req.Ids.Contains(i.Id) && i.DeletedAt != null)
                .ToListAsync();

            db.VaultItems.RemoveRange(toDelete);
            await db.SaveChangesAsync();
            // The count is how many were actually removed, which may be lower than the number of ids sent.
            return Results.Ok(new { deleted = toDelete.Count });
        }).RequireAuthorization(AppPolicy.RequireUnlocked);

        app.MapPost("/api/clear-trash", async (ClaimsPrincipal principal, AppDbContext db) =>
        {
            var userId = principal.UserId();
            var deletedItems = await db.VaultItems
                .Where(i => i.UserId == userId && i.DeletedAt != null)
                .ToListAsync();

            db.VaultItems.RemoveRange(deletedItems);
            await db.SaveChangesAsync();
            return Results.Ok(new { deleted = deletedItems.Count });
        }).RequireAuthorization(AppPolicy.RequireUnlocked);

        // ── Shared Vault / Departments (Organization) ──────────────────────────────

        // List my department memberships (with key + rights; does not require unlock — it is envelope data)
        app.MapGet("/api/departments/my", async (ClaimsPrincipal principal, AppDbContext db) =>
        {
            var uid = principal.UserId();
            // Memberships with an empty key envelope are left out of the list.
            var list = await db.DepartmentMemberships
                .Where(m => m.UserId == uid && m.EncryptedDepartmentKey != "")
                .Select(m => new MyDepartmentDto(m.DepartmentId, m.Department.Name, m.EncryptedDepartmentKey, m.CanWrite))
                .ToListAsync();
            return Results.Ok(list);
        }).RequireAuthorization();

        // Department items (ciphertext; requires membership). Every department member may READ.
        app.MapGet("/api/departments/{id:guid}/items", async (Guid id, ClaimsPrincipal principal, AppDbContext db) =>
        {
            var uid = principal.UserId();
            // Membership alone grants reading; CanWrite is not checked here.
            if (!await db.DepartmentMemberships.AnyAsync(m => m.DepartmentId == id && m.UserId == uid))
                return Results.Forbid();

            // Items with DeletedAt set are left out, and the ordering below runs in memory after the
            // query.
            var list = await db.DepartmentItems.Where(i => i.DepartmentId == id && i.DeletedAt == null).ToListAsync();
            // Map DepartmentItem→VaultItemDto for client compatibility. Incoming still stores encrypted Data.
            var dto = list.OrderByDescending(i => i.UpdatedAt)
                .Select(i => new VaultItemDto(
                    i.Id,
                    (VaultItemType)i.Type,
                    i.Name,
                    i.Data,
                    i.FolderId,
                    i.Favorite,
                    i.CreatedAt,
                    i.UpdatedAt))
                .ToList();

            return Results.Ok(dto);
        }).RequireAuthorization();

        // Department item create/update (requires writeable membership, encrypted with department key on client)
        app.MapPost("/api/departments/{id:guid}/items/{itemId:guid}", async (Guid id, Guid itemId, SaveVaultItemRequest req, ClaimsPrincipal principal, AppDbContext db) =>
        {
            var uid = principal.UserId();

            // Membership + CanWrite
            var member = await db.DepartmentMemberships
                .FirstOrDefaultAsync(m => m.DepartmentId == id && m.UserId == uid);
            if (member is null)
                return Results.Forbid();
            if (!member.CanWrite)
                return Results.Forbid();

            // Find item, or create on POST
            var existing = await db.DepartmentItems
                .FirstOrDefaultAsync(i => i.Id == itemId && i.DepartmentId == id);
            // An unknown itemId in this department creates the item under that id, so the same call both
            // creates and updates.
            if (existing is null)
            {
                existing = new DepartmentItem
                {
                    Id = itemId,
                    DepartmentId = id,
                };
                db.DepartmentItems.Add(existing);
            }

            existing.Type = (int)req.Type;
            existing.Name = req.Name;
            existing.Data = req.Data; // encrypted by client
            existing.FolderId = req.FolderId;
            existing.Favorite = req.Favorite;
            // UpdatedAt is taken as sent by the client rather than set from the server clock, so the list
            // order above follows client time.
            existing.UpdatedAt = req.UpdatedAt; // Zeit vom Client übernehmen (wie VaultItem)

            await db.SaveChangesAsync();
            return Results.Ok(new DepartmentItemResult(existing.Id, existing.UpdatedAt));
        }).RequireAuthorization();

        // Rotation of the envelope keys for a department (after member removal in changed DEK mode)
        app.MapPost("/api/departments/{id:guid}/key", async (Guid id, DepartmentKeyUpdateRequest req, ClaimsPrincipal principal, AppDbContext db) =>
        {
            var uid = principal.UserId();
            // A missing department gives NotFound before any membership or admin check.
            var department = await db.Departments.Include(d => d.Memberships).FirstOrDefaultAsync(d => d.Id == id);
            if (department is null)
                return Results.NotFound();

            var member = await db.DepartmentMemberships
                .FirstOrDefaultAsync(m => m.DepartmentId == id && m.UserId == uid);
            if (member is null)
                return Results.Forbid();
            // The caller must be both a member and an admin of the department.
            if (!department.IsAdmin(uid))
                return Results.Forbid();

            // Bump Version only if data key is changed? Client sends a new envelope set as a whole,
            // meaning its DEK has always rotated or was initialized. Safe approach: increase Version.
            department.KeyVersion += 1;
            department.KeyRotationRequested = false;

            // ToDictionary throws on a duplicate UserId, so a request listing one user twice fails before
            // any membership is changed.
            var incoming = req.Entries.ToDictionary(e => e.UserId, e => e.EncryptedDepartmentKey);
            // Replace member set? We change existing members' keys; members without an entry may become removed.
            var existingMembers = await db.DepartmentMemberships.Where(m => m.DepartmentId == id).ToListAsync();
            // The entries form the complete new member set: a member with an entry gets the new key, a
            // member without one loses membership, including the calling admin if left out.
            foreach (var m in existingMembers)
            {
                if (incoming.TryGetValue(m.UserId, out var newKey))
                    m.EncryptedDepartmentKey = newKey;
                else
                    db.DepartmentMemberships.Remove(m); // removed member
            }

            // Add new members that were not yet there
            foreach (var (memberUserId, encKey) in incoming)
            {
                // Checked against the list loaded before the removals above, so a user already in the
                // department is never added twice.
                if (!existingMembers.Any(m => m.UserId == memberUserId))
                {
                    db.DepartmentMemberships.Add(new DepartmentMembership
                    {
                        DepartmentId = id,
                        UserId = memberUserId,
                        EncryptedDepartmentKey = encKey,
                        CanWrite = false, // CanWrite remains controlled by admin
                    });
                }
            }

            // The version bump, the cleared rotation request, key changes, removals and additions are saved together in one call.
            await db.SaveChangesAsync();
            return Results.Ok();
        }).RequireAuthorization();

        // Papierkorb einer Abteilung (Program.DepartmentTrashList.cs, Program.DepartmentTrashActions.cs)
        app.MapGet("/api/departments/{id:guid}/trash", GetDepartmentTrashAsync).RequireAuthorization();
        app.MapPost("/api/departments/{id:guid}/trash/restore", RestoreAsync).RequireAuthorization();
        app.MapPost("/api/departments/{id:guid}/trash/purge", PurgeAsync).RequireAuthorization();
        app.MapDelete("/api/departments/{id:guid}/trash", EmptyTrashAsync).RequireAuthorization();

        // Anhänge (Program.AttachmentList.cs, Program.AttachmentUpload.cs)
        app.MapGet("/api/attachments", ListAttachments).RequireAuthorization();
        app.MapPost("/api/attachments", UploadAttachment).RequireAuthorization();

        // Persönlicher Papierkorb (Program.DtoMappings.cs)
        app.MapGet("/api/vault/items/trash", async (ClaimsPrincipal principal, AppDbContext db, SettingsService settings) =>
        {
            var days = await TrashPurger.GetRetentionDaysAsync(settings);
            var uid = principal.UserId();
            var items = await db.VaultItems.Where(i => i.UserId == uid && i.DeletedAt != null).ToListAsync();
            return Results.Ok(items.OrderByDescending(i => i.DeletedAt).Select(i => ToTrashItemDto(i, days)).ToList());
        }).RequireAuthorization();
    }
}
