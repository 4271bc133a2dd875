/*
 * Manages a department's trash by restoring soft-deleted items, permanently deleting selected ones
 * or emptying it entirely. Each handler first looks up the caller's membership in department id:
 * with no membership it returns Forbid, and a read-only membership gets a 403 with an error body.
 * Only rows with DeletedAt set are touched, so ids of live items or of other departments are
 * skipped, and the returned count is the number of rows that matched.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using PasswortSafe.Server;
using PasswortSafe.Server.Data;
using PasswortSafe.Shared;
using Microsoft.EntityFrameworkCore;

internal partial class Program
{
    /// <summary>
    /// Clears the deletion markers and saves, then moves restored items whose FolderId names no
    /// active folder to the top level. Restoring an item whose folder is still in the trash clears
    /// its FolderId, while restoring the item together with its folder keeps the link.
    /// </summary>
    private static async Task<IResult> RestoreAsync(Guid id, IdsRequest req, ClaimsPrincipal principal, AppDbContext db)
    {
        // A null or empty id list gets a 400 before any database access.
        if (req.Ids == null || req.Ids.Length == 0)
            return Results.BadRequest(new ApiError("Keine Einträge angegeben."));
        var uid = principal.UserId();
        var mem = await db.DepartmentMemberships.FirstOrDefaultAsync(x => x.DepartmentId == id && x.UserId == uid);
        if (mem == null) return Results.Forbid();
        if (!mem.CanWrite) return Results.Json(new ApiError("Nur-Lese-Zugriff: Änderungen sind nicht erlaubt."), statusCode: 403);

        var rows = await db.DepartmentItems.Where(i => i.DepartmentId == id && req.Ids.Contains(i.Id) && i.DeletedAt != null).ToListAsync();
        foreach (var r in rows) { r.DeletedAt = null; r.DeleteReason = null; r.DeletedByUserId = null; r.UpdatedAt = DateTimeOffset.UtcNow; }
        await db.SaveChangesAsync();

        // Folders are items of type Folder; only non-deleted ones count, so the lookup runs after the
        // first save and sees folders restored in this same call.
        var activeFolderIds = (await db.DepartmentItems.Where(i => i.DepartmentId == id && i.DeletedAt == null && i.Type == (int)VaultItemType.Folder).Select(i => i.Id).ToListAsync())
            .Select(g => g.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var changed = false;
        foreach (var r in rows.Where(r => r.FolderId != null && !activeFolderIds.Contains(r.FolderId)))
        {
            r.FolderId = null;
            changed = true;
        }
        // The second save runs only when a folder link was cleared.
        if (changed)
            await db.SaveChangesAsync();
        return Results.Ok(new { count = rows.Count });
    }

    /// <summary>
    /// Permanently deletes only the listed ids that are already in the trash.
    /// </summary>
    private static async Task<IResult> PurgeAsync(Guid id, IdsRequest req, ClaimsPrincipal principal, AppDbContext db)
    {
        if (req.Ids == null || req.Ids.Length == 0)
            return Results.BadRequest(new ApiError("Keine Einträge angegeben."));
        var uid = principal.UserId();
        var mem = await db.DepartmentMemberships.FirstOrDefaultAsync(x => x.DepartmentId == id && x.UserId == uid);
        if (mem == null) return Results.Forbid();
        if (!mem.CanWrite) return Results.Json(new ApiError("Nur-Lese-Zugriff: Änderungen sind nicht erlaubt."), statusCode: 403);
        var rows = await db.DepartmentItems.Where(i => i.DepartmentId == id && req.Ids.Contains(i.Id) && i.DeletedAt != null).ToListAsync();
        db.DepartmentItems.RemoveRange(rows);
        await db.SaveChangesAsync();
        return Results.Ok(new { count = rows.Count });
    }

    /// <summary>
    /// Removes every trashed item in the department, returning 200 with count 0 when the trash is
    /// empty.
    /// </summary>
    private static async Task<IResult> EmptyTrashAsync(Guid id, ClaimsPrincipal principal, AppDbContext db)
    {
        var uid = principal.UserId();
        var mem = await db.DepartmentMemberships.FirstOrDefaultAsync(x => x.DepartmentId == id && x.UserId == uid);
        if (mem == null) return Results.Forbid();
        if (!mem.CanWrite) return Results.Json(new ApiError("Nur-Lese-Zugriff: Änderungen sind nicht erlaubt."), statusCode: 403);
        var rows = await db.DepartmentItems.Where(i => i.DepartmentId == id && i.DeletedAt != null).ToListAsync();
        db.DepartmentItems.RemoveRange(rows);
        await db.SaveChangesAsync();
        return Results.Ok(new { count = rows.Count });
    }
}
